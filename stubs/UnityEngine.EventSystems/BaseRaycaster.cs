// Stand-in for the Unity engine (UnityEngine.EventSystems): BaseRaycaster and the list of active raycasters.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
        private BaseRaycaster m_RootRaycaster;

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

        public abstract Camera eventCamera { get; }

        public virtual int sortOrderPriority => int.MinValue;

        public virtual int renderOrderPriority => int.MinValue;

        public BaseRaycaster rootRaycaster
        {
            get
            {
                if (m_RootRaycaster == null)
                {
                    BaseRaycaster[] baseRaycasters = GetComponentsInParent<BaseRaycaster>();
                    if (baseRaycasters.Length != 0)
                    {
                        m_RootRaycaster = baseRaycasters[baseRaycasters.Length - 1];
                    }
                }
                return m_RootRaycaster;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            RaycasterManager.AddRaycaster(this);
        }

        protected override void OnDisable()
        {
            RaycasterManager.RemoveRaycasters(this);
            base.OnDisable();
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            m_RootRaycaster = null;
        }

        public override string ToString()
        {
            return "Name: " + gameObject + "\neventCamera: " + eventCamera + "\nsortOrderPriority: " + sortOrderPriority + "\nrenderOrderPriority: " + renderOrderPriority;
        }
    }

    internal static class RaycasterManager
    {
        private static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();

        public static void AddRaycaster(BaseRaycaster baseRaycaster)
        {
            if (!s_Raycasters.Contains(baseRaycaster))
            {
                s_Raycasters.Add(baseRaycaster);
            }
        }

        /// <summary>
        /// In this stub the call first drops destroyed raycasters and then returns a copy, while
        /// Unity's RaycasterManager hands back its own live list.
        /// </summary>
        public static List<BaseRaycaster> GetRaycasters()
        {
            s_Raycasters.RemoveAll(r => r == null);
            return new List<BaseRaycaster>(s_Raycasters);
        }

        public static void RemoveRaycasters(BaseRaycaster baseRaycaster)
        {
            s_Raycasters.Remove(baseRaycaster);
        }
    }
}
