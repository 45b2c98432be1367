using PhoneStandIn;

namespace SolitaireCollection
{
    /// <summary>
    /// The start: the phone stand-in runs the application with GamePage as its start page, as the
    /// phone does from the application's manifest.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (var phone = new PhoneHost(new App(), typeof(GamePage)))
                phone.Run();
        }
    }
}
