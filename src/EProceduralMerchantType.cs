/// <summary>
/// Procedural merchant kinds; None at 0 stands for no merchant.
/// </summary>
public enum EProceduralMerchantType
{
    None = 0,
    Vendor = 1,
    SmallVendor = 2,
    MerchantUnionVendor = 3,
    VendorButNoItem = 4,
    PotionVendor = 5,
}
