/*
 * Loads game assets by name. It looks first in the pack file system under tocPath, then in loose
 * files under RootDirectory, and finally hands the name to the wrapped MonoGame ContentManager.
 * Textures and effects built here come straight from streams or bytes, so that ContentManager does
 * not track them and their owner must dispose them. ContentLoad only registers a texture entry in
 * Content.TSList. Content.GetTexture later calls Load<Texture2D> with the entry's FullPath the
 * first time the texture is needed, or after Content.Update has unloaded it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace selbevex
{
    public class ExtendedContentManager
    {
        /// <summary>
        /// Used to build Effect and Texture2D objects directly from bytes and streams.
        /// </summary>
        private readonly GraphicsDevice graphicsDevice;
        private ContentManager contentManager;
        /// <summary>
        /// Copied from the wrapped ContentManager at construction, so later changes to either one
        /// are not shared.
        /// </summary>
        public string RootDirectory;
        private bool UsePakFile = false;
        /// <summary>
        /// Joined directly to the asset name for pack lookups, with no separator added; a null
        /// value acts as an empty string in that concatenation.
        /// </summary>
        public string tocPath;


        /// <summary>
        /// Initializes the MyContentManager
        /// </summary>
        /// <param name="graphicsDevice">The graphicsDevice</param>
        /// <param name="contentManager">The ContentManager</param>
        public ExtendedContentManager(GraphicsDevice graphicsDevice, ContentManager contentManager)
        {
            this.graphicsDevice = graphicsDevice;
            this.contentManager = contentManager;
            RootDirectory = contentManager.RootDirectory;
        }
        /// <summary>
        /// Returns a text asset's whole contents, preferring the pack copy. For root "Content" and
        /// name "\data\a.txt", the leading backslash is dropped and the pack is checked for
        /// FixPath(tocPath + "data\a.txt"). Otherwise "Content/data/a.txt" is opened through
        /// TitleContainer.
        /// </summary>
        public string GetText(string assetName)
        {
            string fileTypeName = RootDirectory + "\\" + assetName;
            if (assetName.StartsWith("\\"))
                assetName = assetName.Substring(1);
            string UREL = (RootDirectory + "/" + assetName).Replace("\\", "/");
            // The pack path leaves out RootDirectory, while the TitleContainer path includes it.
            if (SolmeTro.SelbevexPackFormatFileSystem.FileExists(selbevex.Helpers.PathHelper.FixPath(tocPath + assetName))  )
            {
                using (var IS = SolmeTro.SelbevexPackFormatFileSystem.GetStream(selbevex.Helpers.PathHelper.FixPath(tocPath + assetName)))
                using (var sr = new System.IO.StreamReader(IS))
                {
                    return sr.ReadToEnd();
                }
 
            }
            else
            {
                using (var IS = TitleContainer.OpenStream(UREL))
                using (var sr = new System.IO.StreamReader(IS))
                    return sr.ReadToEnd();
            }
        }
        
        /// <summary>
        /// Dispatches on T: Effect reads compiled bytes, Texture2D tries several image sources, and
        /// every other type goes straight to the wrapped ContentManager.
        /// </summary>
        public virtual T Load<T>(string assetName, bool doNotCache = false)
        {
            string xxxxassetName = assetName;
           
            string fileTypeName = RootDirectory + "\\" + assetName;
            if (assetName.StartsWith("\\"))
                assetName = assetName.Substring(1);
         
            Type assetType = typeof(T);


            string UREL = (RootDirectory + "/" + assetName).Replace("\\", "/");

            // Effects are read from UREL plus ".mgfx" on the local file system only, bypassing
            // both the pack and TitleContainer.
            if (assetType == typeof(Microsoft.Xna.Framework.Graphics.Effect))
            {
                byte[] bytecode = System.IO.File.ReadAllBytes(UREL + ".mgfx");
                Effect effect = new Effect(graphicsDevice, bytecode);
                object obj = effect;

                return (T) obj;
            }
            else
            {
                if (assetType == typeof(Microsoft.Xna.Framework.Graphics.Texture2D))
                {
                   
                    // The pack is checked only for a .png file, so a texture stored there in
                    // another format is not found at this step.
                    if (SolmeTro.SelbevexPackFormatFileSystem.FileExists(selbevex.Helpers.PathHelper.FixPath(tocPath + assetName +".png")))
                    {
                          using (var IS = SolmeTro.SelbevexPackFormatFileSystem.GetStream(selbevex.Helpers.PathHelper.FixPath(tocPath + assetName + ".png")))
                          {
                              System.Diagnostics.Debug.WriteLine("got stream " + UREL +".png");
                              var tex = Microsoft.Xna.Framework.Graphics.Texture2D.FromStream(graphicsDevice, IS);
                              object obj = tex;
                              return (T)obj;
                          }
                       
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine(assetName + " appears to be a texture but doesnt appear to be a png");
                    }

                    string RealImageName = "";
                    if (System.IO.File.Exists(UREL + ".png"))
                    {
                        RealImageName = UREL + ".png";
                    }
                    // Checked after .png, so when both files exist on disk the .jpg one is used.
                    if (System.IO.File.Exists(UREL + ".jpg"))
                    {
                        RealImageName = UREL + ".jpg";
                    }
                    // When neither file exists on disk, TitleContainer is still tried for .png and
                    // then .jpg. A failure to open or decode either one is logged and moves on to
                    // the next option.
                    if (string.IsNullOrWhiteSpace(RealImageName))
                    {
                        try
                        {
                            using (var IS = TitleContainer.OpenStream(UREL + ".png"))
                            {
                                System.Diagnostics.Debug.WriteLine("got stream " + UREL + ".png");
                                var tex = Microsoft.Xna.Framework.Graphics.Texture2D.FromStream(graphicsDevice, IS);
                                object obj = tex;
                                return (T)obj;
                                

                            }
                        }
                        catch
                        {
                            System.Diagnostics.Debug.WriteLine("could not open " + UREL + ".png");
                        }

                        try
                        {
                            using (var IS = TitleContainer.OpenStream(UREL + ".jpg"))
                            {
                                System.Diagnostics.Debug.WriteLine("got stream " + UREL + ".jpg");
                                var tex = Microsoft.Xna.Framework.Graphics.Texture2D.FromStream(graphicsDevice, IS);
                                object obj = tex;
                                return (T)obj;

                            

                            }
                        }
                        catch
                        {
                            System.Diagnostics.Debug.WriteLine("could not open " + UREL + ".jpg");
                        }

                    }
                    if (!string.IsNullOrWhiteSpace(RealImageName))
                    {
                        using (var IS = TitleContainer.OpenStream(RealImageName))
                        {
                            var tex = Microsoft.Xna.Framework.Graphics.Texture2D.FromStream(graphicsDevice, IS);
                            object obj = tex;
                            return (T) obj;
                        }
                    }
                    else
                    {

                        System.Diagnostics.Debug.WriteLine("Failed to open " + assetName, "Asset Error");
                        System.Diagnostics.Debug.WriteLine(assetName);
                    }
                  
                }
                // Reached for non-texture types and also when every image source failed. In that
                // second case the wrapped ContentManager gets the name with no extension and
                // raises its own error if it cannot find the asset.
                int attempts = 0;
                T obj2 = default(T);
                
                obj2 = this.contentManager.Load<T>(assetName);
                    return obj2;
            }
        }

        /// <summary>
        /// Registers a texture by name without loading it. The returned unit starts with TTL 0 and
        /// no texture, and Content.GetTexture loads it on first use. Each call appends a new entry,
        /// even for a name already registered.
        /// </summary>
        public TextureStorage.Unit ContentLoad(string filename)
        {
            // Double backslashes collapse to one, "/\" becomes "\", and every "Content\" is
            // removed. With root "Content" and file "ui\\btn", the result is "ui\btn". FullPath
            // below repeats the same steps; key itself is only logged.
            string key = (RootDirectory + "\\" + filename.Replace("\\\\", "\\")).Replace("/\\", "\\").Replace("Content\\", "");
          
            System.Diagnostics.Debug.WriteLine("Adding " + key);
            Solids.LoadingMessage = "Adding " + filename;
            TextureStorage.Unit ts = new TextureStorage.Unit
            {
                TextureName =  filename.Replace("\\\\","\\"),

                FullPath = (RootDirectory + "\\" + filename.Replace("\\\\", "\\")).Replace("/\\","\\").Replace("Content\\",""),
                TTL = 0,
                StoredTexture = null
            };
        
            // The static list is shared with Content.Update, which ages each entry and disposes
            // its texture once it has sat unused too long.
            Content.TSList.Add(ts);
            return ts;
        }
    }
}
