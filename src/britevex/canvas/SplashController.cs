namespace britevex.canvas
{
	public class SplashController
	{
		// Base address of every API call; the start points it at the server it is given.
		public static string url = Globals.HtmlBaseAddress;
	}
}
