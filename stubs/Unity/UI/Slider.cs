// Stand-in for Unity UI's Slider (only the members the plugins use): a value kept between 0 and 1.
namespace UnityEngine.UI
{
    public partial class Slider : Behaviour
    {
        private float m_value;

        public float minValue { get; set; } = 0f;

        public float maxValue { get; set; } = 1f;

        public float value
        {
            get => m_value;
            set => m_value = Mathf.Clamp(value, minValue, maxValue);
        }
    }
}
