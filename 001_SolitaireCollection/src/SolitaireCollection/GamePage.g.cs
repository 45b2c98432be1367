// What the XAML compiler makes of GamePage.xaml: a page in either orientation, its content a Grid.
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace SolitaireCollection
{
    public partial class GamePage : PhoneApplicationPage
    {
        internal Grid LayoutRoot;
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;

            SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
            LayoutRoot = new Grid();
            Content = LayoutRoot;
        }
    }
}
