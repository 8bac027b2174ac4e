// Stand-in for Unity UI's Button (only the members the plugins use).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public partial class Button : Behaviour
    {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public partial class ButtonClickedEvent : UnityEvent
        {
        }
    }
}
