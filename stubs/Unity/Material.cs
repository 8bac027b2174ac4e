// Stand-in for Unity's Material (only the members the plugins use): a shader and named colours and textures.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material : Object
    {
        private Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
        }

        public Shader shader { get; set; }

        public Texture mainTexture
        {
            get { return m_textures.TryGetValue("_MainTex", out Texture t) ? t : null; }
            set { m_textures["_MainTex"] = value; }
        }

        public bool HasProperty(string name)
        {
            // True only for names already set on this material, whereas Unity asks the shader, so
            // a shader property never set reads false here.
            return m_colors.ContainsKey(name) || m_textures.ContainsKey(name);
        }

        public Color GetColor(string name)
        {
            return m_colors.TryGetValue(name, out Color c) ? c : default;
        }

        public void SetColor(string name, Color value)
        {
            m_colors[name] = value;
        }
    }
}
