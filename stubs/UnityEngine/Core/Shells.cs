// Stand-in declarations shared by several parts of the Unity stand-in (UnityEngine core modules);
// each type's members live in the file of the part that owns it.
namespace UnityEngine
{
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Sprite : Object { }
    public partial class Material : Object { }
    public partial class Shader : Object { }
    public partial class Font : Object { }
    public partial class Renderer : Component { }
    public partial class Camera : Behaviour { }
}
