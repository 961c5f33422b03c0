/*
 * Shows the configuration file name and asks the user to publish it publicly or privately,
 * returning the choice through ResultIsPrivate and DialogResult. Public sets false, Private sets
 * true, and Cancel or Esc set null with DialogResult false. Pressing the mouse anywhere except on
 * a button drags the window.
 */
using System.Windows;
using System.Windows.Input;
using IxleRen.Services;

namespace IxleRen.Windows
{
    public partial class PublishConfigWindow : Window
    {
        /// <summary>
        /// Null means no choice was made; true means private and false means public. Read it after
        /// ShowDialog returns.
        /// </summary>
        public bool? ResultIsPrivate { get; private set; }

        public PublishConfigWindow(string configFileName)
        {
            InitializeComponent();
            ConfigNameText.Text = configFileName;
            UiAnimation.PrepareWindowOpen(this);
            Loaded += (_, _) => UiAnimation.AnimateWindowOpen(this);
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Esc закрывает окно без выбора — как «Отмена».
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                ResultIsPrivate = null;
                // When the window is shown with ShowDialog, setting DialogResult also closes it.
                DialogResult = false;
            }
        }

        private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            // Walks up the visual tree from the clicked element and returns at the first button,
            // so button clicks are not swallowed by DragMove. A non-Visual node ends the walk, and
            // the drag proceeds.
            DependencyObject? cur = e.OriginalSource as DependencyObject;
            while (cur != null)
            {
                if (cur is System.Windows.Controls.Primitives.ButtonBase) return;
                cur = cur is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(cur) : null;
            }
            // DragMove throws if the left button is no longer pressed; the empty catch ignores
            // that.
            try { DragMove(); } catch { }
        }

        private void Public_Click(object sender, RoutedEventArgs e)
        {
            ResultIsPrivate = false;
            DialogResult = true;
        }

        private void Private_Click(object sender, RoutedEventArgs e)
        {
            ResultIsPrivate = true;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ResultIsPrivate = null;
            DialogResult = false;
        }
    }
}
