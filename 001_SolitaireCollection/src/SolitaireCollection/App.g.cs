// What the XAML compiler makes of App.xaml: the application's lifetime objects.
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework;

namespace SolitaireCollection
{
    public partial class App
    {
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;

            PhoneApplicationService service = new PhoneApplicationService();
            service.Launching += Application_Launching;
            service.Closing += Application_Closing;
            service.Activated += Application_Activated;
            service.Deactivated += Application_Deactivated;
            ApplicationLifetimeObjects.Add(service);
            ApplicationLifetimeObjects.Add(new SharedGraphicsDeviceManager());
        }
    }
}
