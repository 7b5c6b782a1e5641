// Stand-in for the Unity engine (UnityEngine.Rendering): SortingGroup, a holder of its sorting layer and order.
namespace UnityEngine.Rendering
{
    public class SortingGroup : Behaviour
    {
        [SerializeField] int m_SortingOrder;
        [SerializeField] int m_SortingLayerID;

        public int sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        public int sortingLayerID
        {
            get => m_SortingLayerID;
            set => m_SortingLayerID = value;
        }

        public string sortingLayerName
        {
            get => SortingLayer.IDToName(sortingLayerID);
            set => sortingLayerID = SortingLayer.NameToID(value);
        }
    }
}
