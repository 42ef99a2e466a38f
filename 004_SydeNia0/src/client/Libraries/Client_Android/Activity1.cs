/*
 * Android entry activity that creates the MonoGame game, shows its view and starts it running.
 */
using Android.App;
using Android.Content.PM;
using Android.Runtime;
using Android.OS;
using Microsoft.Xna.Framework;
using Android.Views;
using Android.Widget;

namespace selbevex
{
	/// <summary>
	/// The listed configuration changes are handled in place, so rotating or resizing does not
	/// recreate the activity and restart the game.
	/// </summary>
	[Activity(
		Label = "monogame.android"
		, MainLauncher = true
        , Icon = "@drawable/icon"
		, Theme = "@style/Theme.Splash"
		, AlwaysRetainTaskState = true
		, LaunchMode = LaunchMode.SingleInstance
		, ScreenOrientation = ScreenOrientation.FullUser
		, ConfigurationChanges = ConfigChanges.Orientation |
		  ConfigChanges.Keyboard |
		  ConfigChanges.KeyboardHidden |
		  ConfigChanges.ScreenLayout |
		  ConfigChanges.ScreenSize)]
	public class Activity1 : AndroidGameActivity
	{
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
			var g = new SelbevexCoreGame ();
			// The game's View service is the surface it draws to; it must become the content view
			// before Run starts the loop.
			SetContentView ((View)g.Services.GetService (typeof (View)));
			g.Run ();
        }

	}
}
