/*
 * Wraps an XNA SpriteBatch with line and box drawing, plain draw pass-throughs, overloads that
 * take textureStor.unit handles instead of textures, and outlined text drawing. Initialize must
 * run before any draw, because it supplies the SpriteBatch every call goes through, and draws must
 * sit between Begin and End. Unit overloads fetch their texture through GetTexture, which resets
 * the unit's idle counter and reloads it from disk if the background sweep in content has disposed
 * it; a null texture means nothing is drawn. Tint comes either as a Color run through
 * fadeInColour, as a byte that maps to white, or as fixed white.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Diagnostics;
using System.Runtime.CompilerServices;

/// <summary>
/// 
/// A set of functions to draw sprites
/// hides some use of it back with references to content
/// 
/// 
/// 
/// </summary>
namespace BriroLin
{
	public class ExtendedSpriteBatch
	{
		/// <summary>
		/// One texture stretched and rotated to draw every line and box edge; while it is null,
		/// DrawLine and DrawBox draw nothing.
		/// </summary>
		public Texture2D pixel;
		/// <summary>
		/// Assigned only by Initialize; every draw and Begin/End call goes through it, so it must
		/// be set first.
		/// </summary>
		public SpriteBatch spriteBatch;
		ExtendedContentManager defaultContentManager;

		/// <summary>
		/// Only the pixel is set here; spriteBatch and the content manager stay null until
		/// Initialize is called.
		/// </summary>
		public ExtendedSpriteBatch(Texture2D pxl)
		{
			pixel = pxl;
		}



		/// <summary>
		/// When true, Begin and End write the calling member and line to debug output, so
		/// mismatched pairs can be matched to their callers.
		/// </summary>
		bool debug = false;

		/// <summary>
		/// Draws four one-pixel edges. For r = (10,20,30,40) that is top (10,20)-(40,20), right
		/// (40,20)-(40,60), bottom (10,60)-(40,60) and left (10,60) up to (10,20).
		/// </summary>
		public void DrawBox(Rectangle r, Color color)
		{
			DrawLine(new Vector2(r.X, r.Y), new Vector2(r.X + r.Width, r.Y), color);
			DrawLine(new Vector2(r.X + r.Width, r.Y), new Vector2(r.X + r.Width, r.Y + r.Height), color);
			DrawLine(new Vector2(r.X, r.Y + r.Height), new Vector2(r.X + r.Width, r.Y + r.Height), color);
			DrawLine(new Vector2(r.X, r.Y + r.Height), new Vector2(r.X, r.Y), color);
		}


		public void DrawLine(Vector2 start, Vector2 end, Color color)
		{
			// Truncated to whole pixels, so a 5.9-pixel span draws 5 pixels long.
			int distance = (int)Vector2.Distance(start, end);

			Vector2 direct = end - start;
			Vector2 color1 = new Vector2(1, 0);
			// Rotation about the start point. Start (0,0) and end (3,4) give distance 5 and theta
			// = atan2(4,3), about 0.927 radians.
			float theta =
			   (float)Math.Atan2(end.Y - start.Y, end.X - start.X);

			if (pixel != null)
			{
				// The pixel is stretched into a distance-by-1 rectangle at start; origin (0,0) is
				// the texture's top-left, so rotation pivots on the start point and the line runs
				// along its top edge.
				spriteBatch.Draw(
				   pixel,
				   new Rectangle((int)start.X, (int)start.Y, distance, 1),
				   null,
				   color,
				   theta,
				   new Vector2(0, 0),
				   SpriteEffects.None, 0);
			}
		}

		public void DrawLine(Vector2 start, Vector2 end, Color color, int width)
		{
			int distance = (int)Vector2.Distance(start, end);

			Vector2 direct = end - start;
			Vector2 color1 = new Vector2(1, 0);
			float theta =
			   (float)Math.Atan2(end.Y - start.Y, end.X - start.X);

			if (pixel != null)
			{
				// Origin is in source-texture units: for a 1x1 pixel it is (0, 0.5), which maps to
				// half of width once stretched, so the thick line is centred on the start-end
				// segment instead of hanging below it.
				spriteBatch.Draw(
				   pixel,
				   new Rectangle((int)start.X, (int)start.Y, distance, width),
				   null,
				   color,
				   theta,
				   new Vector2(0, pixel.Height / 2f),
				   SpriteEffects.None, 0);
			}
		}


		public void Initialize(SpriteBatch _spriteBatch, ContentManager DefaultContentManager)
		{
			spriteBatch = _spriteBatch;
			// The explicit cast throws InvalidCastException unless the manager passed in really is
			// an ExtendedContentManager.
			defaultContentManager = (ExtendedContentManager)DefaultContentManager;
		}



		/// <summary>
		/// The caller attributes are filled in by the compiler at each call site, so callers
		/// normally pass nothing.
		/// </summary>
		public void End([CallerMemberName]string cmn = "", [CallerLineNumber]int callerLineNum = 0)
		{
			if (debug) Debug.WriteLine("end:" + cmn + " -> " + callerLineNum);
			spriteBatch.End();
		}
		public void Begin([CallerMemberName]string cmn = "", [CallerLineNumber]int callerLineNum = 0)
		{
			if (debug) Debug.WriteLine("start:" + cmn + " -> " + callerLineNum);
			// Immediate mode sends each Draw to the device at once, so draw order equals call
			// order.
			spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
		}
		public void Begin(SpriteSortMode ssm, BlendState bs, Effect shader, [CallerMemberName]string cmn = "", [CallerLineNumber]int callerLineNum = 0)
		{
			if (debug) Debug.WriteLine("start:" + cmn + " -> " + callerLineNum);
			// Sampler, depth-stencil and rasterizer states are passed as null, so SpriteBatch uses
			// its defaults and only the sort mode, blend state and effect are chosen here.
			spriteBatch.Begin(ssm, bs, null, null, null, shader);
		}
		public void Draw(Texture2D texture2D, Rectangle rectangle, Color color)
		{
			// Skips a null texture; the other Texture2D overloads below pass it straight on.
			if (texture2D != null) spriteBatch.Draw(texture2D, rectangle, color);
		}
		public void Draw(Texture2D texture2D, Rectangle dest, Rectangle? source, Color color)
		{
			spriteBatch.Draw(texture2D, dest, source, color);
		}
		public void Draw(Texture2D texture2D, Rectangle dest, Rectangle? source, Color color, float rotation, Vector2 origin, SpriteEffects spriteEffects, float layerDepth)
		{
			spriteBatch.Draw(texture2D, dest, source, color, rotation, origin, spriteEffects, layerDepth);
		}
		public void Draw(Texture2D texture2d, Vector2 vector2, Color color)
		{
			spriteBatch.Draw(texture2d, vector2, color);
		}
		public void Draw(Texture2D texture2d, Vector2 vector2, Rectangle? rectangle, Color color)
		{
			if (texture2d != null) spriteBatch.Draw(texture2d, vector2, rectangle, color);
		}
		public void Draw(Texture2D texture2d, Vector2 position, Rectangle? source, Color color, float rotation, Vector2 origin, float scale, SpriteEffects spriteeffects, float depth)
		{
			spriteBatch.Draw(texture2d, position, source, color, rotation, origin, scale, spriteeffects, depth);
		}
		/// <summary>
		/// Same as the previous overload but with a Vector2 scale, so x and y can be scaled
		/// separately.
		/// </summary>
		public void Draw(Texture2D arg1, Vector2 arg2, Rectangle? arg3, Color arg4, float arg5, Vector2 arg6, Vector2 arg7, SpriteEffects arg8, float arg9)
		{
			spriteBatch.Draw(arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9);
		}


		// fading

		/// <summary>
		/// Returns the colour unchanged
		/// </summary>
		/// <returns></returns>
		Color fadeInColour(Color col, ExtendedContentManager ecm, textureStor.unit ts)
		{
			return col;
		}

		/// <summary>
		/// The byte is ignored: the result is opaque white, so every byte-tint overload draws the
		/// texture untinted.
		/// </summary>
		Color fadeInColour(byte input, textureStor.unit ts)
		{
			return new Color(255, 255, 255);
		}



		/// <summary>
		/// {color etc} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2D, Rectangle rectangle, Color color)
		{
			if (texture2D != null)
			{
				// Resets the unit's TTL to 0, which keeps the content sweep from disposing it; the
				// sweep runs every two seconds and disposes after TTL exceeds 4, so a unit left
				// undrawn for five sweeps is released and reloaded here on its next draw.
				Texture2D t = texture2D.GetTexture();
				// t is null when the asset could not be loaded, since the content manager's Load
				// swallows failures and returns null; nothing is drawn then.
				if (t != null) spriteBatch.Draw(t, rectangle, fadeInColour(color, defaultContentManager, texture2D));
			}
		}
		/// <summary>
		/// {color etc} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2D, Rectangle rectangle, Rectangle? rectangle2, Color color)
		{

			// Unlike the overload above, there is no null guard on the unit, so callers must pass
			// a non-null one.
			Texture2D t = texture2D.GetTexture();
			if (t != null) spriteBatch.Draw(t, rectangle, rectangle2, fadeInColour(color, defaultContentManager, texture2D));
		}
		/// <summary>
		/// {color etc} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2D, Rectangle rectangle, Rectangle? rectangle2, Color color, float single, Vector2 vector2, SpriteEffects spriteEffects, float single2)
		{
			Texture2D t = texture2D.GetTexture();
			if (t != null) spriteBatch.Draw(t, rectangle, rectangle2, fadeInColour(color, defaultContentManager, texture2D), single, vector2, spriteEffects, single2);
		}
		/// <summary>
		/// {color etc} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2D, Vector2 vector2, Color color)
		{
			if (texture2D != null)
			{
				Texture2D t = texture2D.GetTexture();
				if (t != null) spriteBatch.Draw(t, vector2, fadeInColour(color, defaultContentManager, texture2D));
			}
		}

		/// <summary>
		/// {color etc} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2D, Vector2 vector2, Rectangle? rectangle, Color color)
		{
			// Returns early for a null unit, matching the guard in the Vector2 overload above.
			if (texture2D == null) return;
			Texture2D t = texture2D.GetTexture();
			if (t != null) spriteBatch.Draw(t, vector2, rectangle, fadeInColour(color, defaultContentManager, texture2D));
		}
		/// <summary>
		/// {color etc} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2D, Vector2 vector2, Rectangle? rectangle, Color color, float single, Vector2 vector22, float single2, SpriteEffects spriteeffects, float single3)
		{

			Texture2D t = texture2D.GetTexture();
			if (t != null) spriteBatch.Draw(t, vector2, rectangle, fadeInColour(color, defaultContentManager, texture2D), single, vector22, single2, spriteeffects, single3);
		}
		/// <summary>
		/// {color etc} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit arg1, Vector2 arg2, Rectangle? arg3, Color arg4, float arg5, Vector2 arg6, Vector2 arg7, SpriteEffects arg8, float arg9)
		{

			// Vector2 scale variant; arg4 is the tint and arg5 the rotation.
			Texture2D t = arg1.GetTexture();
			if (t != null) spriteBatch.Draw(t, arg2, arg3, fadeInColour(arg4, defaultContentManager, arg1), arg5, arg6, arg7, arg8, arg9);
		}






		/// <summary>
		/// {byte} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2D, Rectangle rectangle, byte color)
		{
			// Tint is whatever the byte overload of fadeInColour returns, which is white.
			Texture2D t = texture2D.GetTexture();
			if (t != null) spriteBatch.Draw(t, rectangle, fadeInColour(color, texture2D));
		}
		/// <summary>
		/// {byte} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2D, Rectangle rectangle, Rectangle? rectangle2, byte color)
		{

			Texture2D t = texture2D.GetTexture();
			if (t != null) spriteBatch.Draw(t, rectangle, rectangle2, fadeInColour(color, texture2D));
		}
		/// <summary>
		/// {byte} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2D, Rectangle rectangle, Rectangle? rectangle2, byte color, float single, Vector2 vector2, SpriteEffects spriteEffects, float single2)
		{
			Texture2D t = texture2D.GetTexture();
			if (t != null) spriteBatch.Draw(t, rectangle, rectangle2, fadeInColour(color, texture2D), single, vector2, spriteEffects, single2);
		}
		/// <summary>
		/// {byte} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2d, Vector2 vector2, byte color)
		{
			Texture2D t = texture2d.GetTexture();
			if (t != null) spriteBatch.Draw(t, vector2, fadeInColour(color, texture2d));
		}
		/// <summary>
		/// {byte} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>

		public void Draw(textureStor.unit texture2d, Vector2 vector2, Rectangle rectangle, byte color)
		{

			// The source takes a plain Rectangle, not Rectangle?, so a null source (the whole
			// texture) cannot be passed through this overload; it converts implicitly for
			// SpriteBatch.Draw.
			Texture2D t = texture2d.GetTexture();
			if (t != null) spriteBatch.Draw(t, vector2, rectangle, fadeInColour(color, texture2d));
		}
		/// <summary>
		/// {byte} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2d, Vector2 vector2, Rectangle? rectangle, byte color, float single, Vector2 vector22, float single2, SpriteEffects spriteeffects, float single3)
		{

			Texture2D t = texture2d.GetTexture();
			if (t != null) spriteBatch.Draw(t, vector2, rectangle, fadeInColour(color, texture2d), single, vector22, single2, spriteeffects, single3);
		}
		/// <summary>
		/// {byte} version
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2d, Vector2 arg2, Rectangle? arg3, byte color, float arg5, Vector2 arg6, Vector2 arg7, SpriteEffects arg8, float arg9)
		{

			Texture2D t = texture2d.GetTexture();
			if (t != null) spriteBatch.Draw(t, arg2, arg3, fadeInColour(color, texture2d), arg5, arg6, arg7, arg8, arg9);
		}




		/// <summary>
		/// no color
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2d, Rectangle rectangle)
		{
			// The null-conditional call turns a null unit into a null texture, so nothing is drawn
			// instead of a throw.
			Texture2D t = texture2d?.GetTexture();
			if (t != null) spriteBatch.Draw(t, rectangle, Color.White);
		}
		/// <summary>
		/// no color
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2d, Rectangle rectangle, Rectangle? rectangle2)
		{
			// No null-conditional here, unlike the Rectangle-only and Vector2-only overloads; the
			// unit must be non-null.
			Texture2D t = texture2d.GetTexture();
			if (t != null) spriteBatch.Draw(t, rectangle, rectangle2, Color.White);
		}
		/// <summary>
		/// no color
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2d, Rectangle rectangle, Rectangle? rectangle2, float single, Vector2 vector2, SpriteEffects spriteEffects, float single2)
		{
			Texture2D t = texture2d.GetTexture();
			if (t != null) spriteBatch.Draw(t, rectangle, rectangle2, Color.White, single, vector2, spriteEffects, single2);
		}
		/// <summary>
		/// no color
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2d, Vector2 vector2)
		{
			// Null-tolerant like the Rectangle-only overload above.
			Texture2D t = texture2d?.GetTexture();
			if (t != null) spriteBatch.Draw(t, vector2, Color.White);
		}
		/// <summary>
		/// no color
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2d, Vector2 vector2, Rectangle? rectangle)
		{
			Texture2D t = texture2d.GetTexture();
			if (t != null) spriteBatch.Draw(t, vector2, rectangle, Color.White);
		}
		/// <summary>
		/// no color
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2d, Vector2 vector2, Rectangle? rectangle, float single, Vector2 vector22, float single2, SpriteEffects spriteeffects, float single3)
		{

			Texture2D t = texture2d.GetTexture();
			if (t != null) spriteBatch.Draw(t, vector2, rectangle, Color.White, single, vector22, single2, spriteeffects, single3);
		}
		/// <summary>
		/// no color
		/// </summary>
		/// <param name="texture2D"></param>
		/// <param name="rectangle"></param>
		/// <param name="color"></param>
		public void Draw(textureStor.unit texture2d, Vector2 arg2, Rectangle? arg3, float arg5, Vector2 arg6, Vector2 arg7, SpriteEffects arg8, float arg9)
		{

			Texture2D t = texture2d.GetTexture();
			if (t != null) spriteBatch.Draw(t, arg2, arg3, Color.White, arg5, arg6, arg7, arg8, arg9);
		}











		/// <summary>
		/// Draw a font
		/// </summary>
		/// <param name="arg1"></param>
		/// <param name="arg2"></param>
		/// <param name="arg3"></param>
		/// <param name="arg4"></param>
		public void DrawString(SpriteFont arg1, string arg2, Vector2 arg3, Color arg4)
		{
			if (arg1 == null) return;
			// A null string is drawn as the literal text "Null" instead of being skipped.
			if (arg2 == null) arg2 = "Null";
			// Every ɮ character is removed before drawing.
			spriteBatch.DrawString(arg1, arg2.Replace("ɮ", ""), arg3, arg4);
		}
		public void DrawString(SpriteFont arg1, string text, Vector2 position, Color arg4, Color borderColor)
		{
			if (arg1 == null) return;
			if (text == null) text = "Null";
			// Both loops span -1..1, giving nine border passes including the centre offset (0,0),
			// then the main colour is drawn on top.
			for (int i = -1; i <= 1; i++)
				for (int j = -1; j <= 1; j++)
					spriteBatch.DrawString(arg1, text.Replace("ɮ", ""), position + new Vector2(j, i), borderColor);
			spriteBatch.DrawString(arg1, text.Replace("ɮ", ""), position, arg4);
		}
		public void DrawString(SpriteFont arg1, string arg2, Vector2 arg3, Color arg4, bool dummy)
		{
			if (arg1 == null) return;
			// Four black copies offset one pixel up, down, left and right form the outline; these
			// passes draw arg2 as given, and only the top pass strips ɮ. There is no null
			// replacement here, so arg2 must be non-null.
			spriteBatch.DrawString(arg1, arg2, arg3 - new Vector2(0, 1), Color.Black);
			spriteBatch.DrawString(arg1, arg2, arg3 + new Vector2(0, 1), Color.Black);
			spriteBatch.DrawString(arg1, arg2, arg3 - new Vector2(1, 0), Color.Black);
			spriteBatch.DrawString(arg1, arg2, arg3 + new Vector2(1, 0), Color.Black);
			spriteBatch.DrawString(arg1, arg2.Replace("ɮ", ""), arg3, arg4);
		}
		public void DrawString(SpriteFont arg1, string arg2, Vector2 arg3, Color arg4, float arg5, Vector2 arg6, float arg7, SpriteEffects arg8, float arg9)
		{
			if (arg1 == null) return;
			// Passed through unchanged: no ɮ stripping and no null replacement for the text.
			spriteBatch.DrawString(arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9);
		}
		public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects spiteEffects, float layerDepth)
		{
			if (spriteFont == null) return;
			spriteBatch.DrawString(spriteFont, text, position, color, rotation, origin, scale, spiteEffects, layerDepth);
		}
		public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, Color borderColor, float rotation, Vector2 origin, Vector2 scale, SpriteEffects spiteEffects, float layerDepth)
		{
			if (spriteFont == null) return;
			for (int i = -1; i <= 1; i++)
			{
				for (int j = -1; j <= 1; j++)
				{
					// Skips the centre offset, so eight border passes are drawn at the surrounding
					// one-pixel offsets before the main text, unlike the nine-pass overload above.
					if ((j != 0) || (i != 0))
					{
						spriteBatch.DrawString(spriteFont, text, position + new Vector2(j, i), borderColor, rotation, origin, scale, spiteEffects, layerDepth);
					}
				}
			}
			spriteBatch.DrawString(spriteFont, text, position, color, rotation, origin, scale, spiteEffects, layerDepth);
		}
		public void DrawString(SpriteFont arg1, System.Text.StringBuilder arg2, Vector2 arg3, Color arg4)
		{
			if (arg1 == null) return;
			// StringBuilder text is drawn as is, with no ɮ stripping.
			spriteBatch.DrawString(arg1, arg2, arg3, arg4);
		}
	}
}
