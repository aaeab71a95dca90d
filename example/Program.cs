using System;
using System.Windows;
using Daldatec.Engine;
using Daldatec.Engine.Controls;

namespace Example
{
	/// <summary>
	/// Shows a View of the Daldatec Engine in a window through the Map control.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main()
		{
			// The Application comes first: the software proxy reads Application.Current.MainWindow.
			Application application = new Application();

			View view = new View();
			view.Drawable = new BitmapDrawable(640, 480, Renderer.Software);
			view.Drawable.Background = System.Drawing.Color.SteelBlue;

			MapControl mapControl = new MapControl();
			mapControl.Error += OnError;
			mapControl.View = view;

			Window window = new Window();
			window.Title = "Daldatec Engine";
			window.Content = mapControl;
			application.Run(window);
		}

		static void OnError(object sender, Daldatec.Engine.Controls.ErrorEventArgs e)
		{
			Console.Error.WriteLine(e.Message);
			e.Handled = true;
		}
	}
}
