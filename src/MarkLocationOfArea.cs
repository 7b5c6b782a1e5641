/// <summary>
/// Interactable subtype that adds no behaviour of its own.
/// </summary>
public class MarkLocationOfArea : Interactable {
}
