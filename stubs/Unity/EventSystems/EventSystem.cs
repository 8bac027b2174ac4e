// Stand-in for Unity's EventSystem (only the members the plugins use).
namespace UnityEngine.EventSystems
{
    public partial class EventSystem : Behaviour
    {
        public static EventSystem current
        {
            get { return Object.FindObjectOfType<EventSystem>(); }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }
    }
}
