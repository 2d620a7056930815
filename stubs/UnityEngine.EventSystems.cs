// Stand-in for Unity's event system (UnityEngine.EventSystems): the input module reads the mouse
// through Input, raycasts through every active enabled raycaster and sends pointer enter/exit,
// select/deselect and click to the handlers up the hit object's parents.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module { get; set; }
    }

    public class UIBehaviour : MonoBehaviour
    {
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    /// <summary>
    /// Hits the object under the pointer when it is a world object (not on a canvas).
    /// </summary>
    public class PhysicsRaycaster : BaseRaycaster
    {
        /// <summary>
        /// Unity's PhysicsRaycaster casts a ray from the camera through eventData.position against
        /// colliders. This one ignores the position and takes the object the host has put under the
        /// pointer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var target = Input.objectUnderPointer;
            if (target == null || !target.activeInHierarchy || target.GetComponentInParent<Canvas>() != null) return;
            resultAppendList.Add(new RaycastResult { gameObject = target, module = this });
        }
    }

    public enum EventTriggerType
    {
        PointerEnter,
        PointerExit,
        PointerDown,
        PointerUp,
        PointerClick
    }

    /// <summary>
    /// Only enter and exit are dispatched here. Unity's EventTrigger also handles click, down, up
    /// and more, so entries for those never run in this stub.
    /// </summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        public void OnPointerEnter(PointerEventData eventData) => Execute(EventTriggerType.PointerEnter, eventData);
        public void OnPointerExit(PointerEventData eventData) => Execute(EventTriggerType.PointerExit, eventData);

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (var entry in triggers.Where(e => e.eventID == id).ToList()) entry.callback.Invoke(eventData);
        }
    }

    public class EventSystem : UIBehaviour
    {
        private GameObject _hovered;
        private GameObject _pressed;

        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake() => current = this;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject) return;
            var old = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            var data = new BaseEventData(this);
            foreach (var h in Handlers<IDeselectHandler>(old)) h.OnDeselect(data);
            foreach (var h in Handlers<ISelectHandler>(selected)) h.OnSelect(data);
        }

        private void Update()
        {
            var data = new PointerEventData(this) { position = Input.mousePosition };
            var hits = new List<RaycastResult>();
            foreach (var raycaster in FindObjectsOfType<BaseRaycaster>())
                if (raycaster.enabled) raycaster.Raycast(data, hits);
            // Unity sorts raycast results by depth and distance before taking the first. Here the
            // first hit comes from whichever raycaster FindObjectsOfType returned first.
            var hit = hits.Count > 0 ? hits[0].gameObject : null;
            if (hit != _hovered)
            {
                var oldChain = Chain(_hovered);
                var newChain = Chain(hit);
                _hovered = hit;
                foreach (var go in oldChain.Except(newChain))
                    foreach (var h in Handlers<IPointerExitHandler>(go)) h.OnPointerExit(data);
                foreach (var go in newChain.Except(oldChain))
                    foreach (var h in Handlers<IPointerEnterHandler>(go)) h.OnPointerEnter(data);
            }
            if (Input.GetMouseButtonDown(0))
            {
                _pressed = hit;
                SetSelectedGameObject(Chain(hit).FirstOrDefault(go => Handlers<ISelectHandler>(go).Any()));
            }
            if (Input.GetMouseButtonUp(0))
            {
                if (hit != null && hit == _pressed)
                {
                    var target = Chain(hit).FirstOrDefault(go => Handlers<IPointerClickHandler>(go).Any());
                    foreach (var h in Handlers<IPointerClickHandler>(target)) h.OnPointerClick(data);
                }
                _pressed = null;
            }
        }

        /// <summary>
        /// The object and its parents, nearest first.
        /// </summary>
        private static List<GameObject> Chain(GameObject go)
        {
            var chain = new List<GameObject>();
            for (var t = go ? go.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            return chain;
        }

        private static IEnumerable<T> Handlers<T>(GameObject go)
            => go ? go.GetComponents<T>().Where(h => !(h is Behaviour b) || b.enabled) : Enumerable.Empty<T>();
    }
}
