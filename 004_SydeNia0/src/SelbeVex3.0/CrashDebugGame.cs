/*
 * Runs as its own MonoGame Game to show an exception after a crash. The constructor keeps the
 * exception and raises a static quit flag on selbevex.SelbevexCoreGame. Initialize fixes a
 * 1920x1080 back buffer, and LoadContent loads the background and font. Update exits when Back is
 * pressed on any of the four gamepads. Draw rotates through five pages of exception detail, fading
 * each one in and out.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;

public class CrashDebugGame : Game
{
	//Graphics
	SpriteBatch spriteBatch;
	SpriteFont font;
	private Texture2D bg;

	/// <summary>
	/// Set once in the constructor; Draw reads its message, stack trace, type name and inner
	/// exception.
	/// </summary>
	readonly Exception exception;


	#region Game1 Components


	private GraphicsDeviceManager graphics;

	/// <summary>
	/// Fade timer counted in draw calls rather than time. It grows by 5 per Draw and wraps once it
	/// passes 1000, so each page lasts 201 draws whatever the frame rate.
	/// </summary>
	int ctr = 0;
	/// <summary>
	/// Index of the exception page being shown, cycling 0 to 4.
	/// </summary>
	int ce = 0;

	#endregion

	public CrashDebugGame(Exception exception)
	    {
	        this.exception = exception;
	        graphics = new GraphicsDeviceManager(this);
			Content.RootDirectory = "C";
			selbevex.SelbevexCoreGame.quitGame = true;
		}

    protected override void Initialize()
    {
		graphics.PreferredBackBufferHeight = 1080;
		graphics.PreferredBackBufferWidth = 1920;
		graphics.ApplyChanges();
		base.Initialize();
    }

    protected override void LoadContent()
	{			
		//Load graphics
		bg = Content.Load<Texture2D>("crashbg");
		font = Content.Load<SpriteFont>(@"SpriteFont4");

		//Create the spritebatch instance. Needed for 2d code
		spriteBatch = new SpriteBatch(GraphicsDevice);
	}

	protected override void Update(GameTime gameTime)
	{
		// Allows the game to exit
		if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
		{
			this.Exit();
		}
		if (GamePad.GetState(PlayerIndex.Two).Buttons.Back == ButtonState.Pressed)
		{
			this.Exit();
		}
		if (GamePad.GetState(PlayerIndex.Three).Buttons.Back == ButtonState.Pressed)
		{
			this.Exit();
		}
		if (GamePad.GetState(PlayerIndex.Four).Buttons.Back == ButtonState.Pressed)
		{
			this.Exit();
		}

		base.Update(gameTime);
	}

	protected override void Draw(GameTime gameTime)
	{
		float fa = 1.0f;
		ctr += (int)5;
		if (ctr > 1000)
		{
			ctr = 0;
			ce++;
			if (ce > 4) ce = 0;
		}
		// Fades in over the first 100 ticks and out over the last 100. For example, ctr 50 gives
		// 0.5 and ctr 950 gives (1000 - 950) / 100 = 0.5; between 100 and 900, fa stays 1.
		if (ctr < 100) fa = ((float)ctr) / 100;
		if (ctr > 900) fa = (float)(1000 - ctr) / 100;
		Vector2 centerpos = new Vector2(240, 50);

		GraphicsDevice.Clear(Color.Black);
		spriteBatch.Begin();
		spriteBatch.Draw(bg, new Vector2(0, 0), Color.White);
		spriteBatch.DrawString(font, "selbevex+ has crashed", centerpos + new Vector2(20, 100), Color.White);
		spriteBatch.DrawString(font, "We are REALLY sorry for the trouble. However, weve saved what you were working\r\n on as 'crash.EZ5' and it should auto load when you restart selbevex.\r\n\r\nPress Back to quit to dash.", centerpos + new Vector2(40, 150), Color.White);
		spriteBatch.DrawString(font, string.Format("Showing: {0}", ce), centerpos + new Vector2(100, 250), Color.White * fa);
		// Pages 3 and 4 read InnerException, which is null when the crash had none. The empty
		// catch swallows the resulting exception, so that page shows only its "Showing" line while
		// the rest of the frame still draws.
		try
		{
			switch (ce)
			{
				case 0:
					spriteBatch.DrawString(font, string.Format("Exception: {0}", exception.Message), centerpos + new Vector2(100, 280), Color.White * fa);
					break;
				case 1:
					spriteBatch.DrawString(font, string.Format("Stack Trace:\n{0}", exception.StackTrace), centerpos + new Vector2(100, 280), Color.White * fa);
					break;
				case 2:
					spriteBatch.DrawString(font, string.Format("Inner Exception:\n{0}", exception.GetType().FullName), centerpos + new Vector2(100, 280), Color.White * fa);
					break;
				case 3:
					spriteBatch.DrawString(font, string.Format("Inner Exception:\n{0}", exception.InnerException.Message), centerpos + new Vector2(100, 280), Color.White * fa);
					break;
				case 4:
					spriteBatch.DrawString(font, string.Format("Inner Exception Trace:\n{0}", exception.InnerException.StackTrace), centerpos + new Vector2(100, 280), Color.White * fa);
					break;
			}
		}
		catch
		{
		}

		// End must still run after the catch, because calling Begin again without End makes the
		// next frame's Begin throw.
		spriteBatch.End();

		base.Draw(gameTime);
	}
}
