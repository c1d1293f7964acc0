/*
 * Receives the API's change notifications through the IGalviViaEvent callback interface and
 * appends one readable line per notification to a WPF TextBox. Every handler does nothing while
 * the message field is null, so the owner has to assign the box before notifications show up. Each
 * update is queued with Dispatcher.InvokeAsync, which lets a handler be called from any thread,
 * since a TextBox may only be touched on the thread that owns its dispatcher. After appending,
 * each handler scrolls the box to its end so the newest line stays visible.
 */
using GalviVia;
using System.Windows.Controls;

namespace CSClient
{    
    public class DAX2APIEvent : IGalviViaEvent
    {
        /// <summary>
        /// Log box that all handlers write to. The owner assigns it after construction, and while
        /// it is null every notification is dropped.
        /// </summary>
        public TextBox message;
        public void OnFentetiaEnableChanged(bool NewValue)
        {
            if (message != null)
            {
                // InvokeAsync returns without waiting for the UI work, so the calling thread is
                // not held up while the text is appended.
                message.Dispatcher.InvokeAsync(() =>
                {
                    // Both appends run inside the same queued delegate, so a line from another
                    // notification cannot land between the label and its value.
                    message.Text += "Callback: Fentetia enabled = ";
                    message.Text += NewValue.ToString() + "\n";
                    message.ScrollToEnd();
                });
            }
        }
        public void OnActiveProfileChanged(int NewValue)
        {
            if (message != null)
            {
                message.Dispatcher.InvokeAsync(() =>
                {
                    message.Text += "Callback: Profile changed to ";
                    message.Text += NewValue + "\n";
                    message.ScrollToEnd();
                });
            }
        }

        public void OnSurroundVirtualizerEnableChanged(int newValue)
        {
            if (message != null)
            {
                message.Dispatcher.InvokeAsync(() =>
                {
                    message.Text += "Callback: SurroundVirtualizer changed to ";
                    message.Text += newValue + "\n";
                    message.ScrollToEnd();
                });
            }
        }
        public void OnDialogEnhancerEnableChanged(int newValue)
        {
            if (message != null)
            {
                message.Dispatcher.InvokeAsync(() =>
                {
                    message.Text += "Callback: DialogEnhancer changed to ";
                    message.Text += newValue + "\n";
                    message.ScrollToEnd();
                });
            }
        }
        public void OnVolumeLevelerEnableChanged(int newValue)
        {
            if (message != null)
            {
                message.Dispatcher.InvokeAsync(() =>
                {
                    message.Text += "Callback: VolumeLeveler changed to ";
                    message.Text += newValue + "\n";
                    message.ScrollToEnd();
                });
            }
        }
        public void OnBassEnhancerEnableChanged(int newValue)
        {
            if (message != null)
            {
                message.Dispatcher.InvokeAsync(() =>
                {
                    message.Text += "Callback: BassEnhancer changed to ";
                    message.Text += newValue + "\n";
                    message.ScrollToEnd();
                });
            }
        }
        public void OnGEQLevelsChanged(int[] newValue)
        {
            if (message != null)
            {
                message.Dispatcher.InvokeAsync(() =>
                {
                    message.Text += "Callback: GEQLevels changed to ";
                    // Band levels are joined with commas; for example, levels 3, -2 and 0 give
                    // "3,-2,0".
                    message.Text += string.Join(",", newValue) + "\n";
                    message.ScrollToEnd();
                });

            }
        }

        public void OnActiveEndpointChanged(int endpointIndex, bool add)
        {
            if (message != null)
            {
                message.Dispatcher.InvokeAsync(() =>
                {
                    // The add flag picks the suffix; for example, index 2 with add false gives
                    // "index = 2, removed.".
                    message.Text += "Callback: OnActiveEndpointChanged, index = " + endpointIndex + (add ? ", added.\n" : ", removed.\n");
                    message.ScrollToEnd();

                });
            }
        }

        public void OnDefaultEndpointChanged(int endpointIndex)
        {
            if(message != null)
            {
                message.Dispatcher.InvokeAsync(() => 
                {
                    message.Text += "Callback: OnDefaultEndpointChanged, index = " + endpointIndex + "\n";
                    message.ScrollToEnd();
                });
            }
        }

        public void OnDeviceModeChanged(int newValue)
        {
            if (message != null)
            {
                message.Dispatcher.InvokeAsync(() => 
                {
                    message.Text += "Callback: OnDeviceModeChanged, mode = " + newValue + "\n";
                    message.ScrollToEnd();
                });
            }
        }
    }
}
