// Stand-in for Gma.UserActivityMonitor's global keyboard hook. It raises the same events from the
// program's own keyboard input: class handlers on every WPF Window see each key before the window
// does, and a handler that sets Handled marks the WPF event handled.
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace Gma.UserActivityMonitor
{
    public static class HookManager
    {
        public static event System.Windows.Forms.KeyEventHandler KeyDown;
        public static event System.Windows.Forms.KeyEventHandler KeyUp;
        public static event KeyPressEventHandler KeyPress;

        static HookManager()
        {
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent, new System.Windows.Input.KeyEventHandler((sender, e) => RaiseKey(KeyDown, e)));
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyUpEvent, new System.Windows.Input.KeyEventHandler((sender, e) => RaiseKey(KeyUp, e)));
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewTextInputEvent, new TextCompositionEventHandler(RaiseKeyPress));
        }

        private static void RaiseKey(System.Windows.Forms.KeyEventHandler handler, System.Windows.Input.KeyEventArgs e)
        {
            if (handler == null)
            {
                return;
            }
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            System.Windows.Forms.KeyEventArgs args = new System.Windows.Forms.KeyEventArgs((Keys)KeyInterop.VirtualKeyFromKey(key));
            handler(null, args);
            if (args.Handled)
            {
                e.Handled = true;
            }
        }

        private static void RaiseKeyPress(object sender, TextCompositionEventArgs e)
        {
            KeyPressEventHandler handler = KeyPress;
            if (handler == null)
            {
                return;
            }
            foreach (char c in e.Text)
            {
                KeyPressEventArgs args = new KeyPressEventArgs(c);
                handler(null, args);
                if (args.Handled)
                {
                    e.Handled = true;
                }
            }
        }
    }
}
