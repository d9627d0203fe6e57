// Stand-in for UnityEngine.InputSystem.UI.InputSystemUIInputModule (Input System package): the
// component on the EventSystem the game looks up and turns on and off; the UI stand-in delivers the
// UI events themselves.
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour
    {
        public InputActionAsset actionsAsset;
        public InputActionReference point;
        public InputActionReference leftClick;
        public InputActionReference rightClick;
        public InputActionReference middleClick;
        public InputActionReference scrollWheel;
        public InputActionReference move;
        public InputActionReference submit;
        public InputActionReference cancel;
    }
}
