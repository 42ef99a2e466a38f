using System.Collections.Generic;
using System.Linq;
using EZStorage;
using Microsoft.Xna.Framework;

namespace selbevex
{
    public class SongUtilities
    {
        #region Block Methods

        /// <summary>
        /// The clear block.
        /// </summary>
        /// <returns>the empty block </returns>
        public SongData.BlockData ClearBlock()
        {
            SongData.BlockData emptyblock = new SongData.BlockData { Pack = null, Loop = null, Slice = -1 };

            for (int i = 0; i < 4; i++)
            {
                emptyblock.AutomationSystem[i] = new SongData.AutomationSystem(i);
            }
           
            return emptyblock;
        }

        public SongData.BlockData BlockCopy(SongData.BlockData InputBlock)
        {
            return new SongData.BlockData(InputBlock);
        }

        #endregion

        #region Copy & Paste buffer functions

        /// <summary>
        /// The clear area.
        /// </summary>
        /// <param name="inputsong">
        /// The inputsong.
        /// </param>
        /// <param name="CopyStart">
        /// The copy start.
        /// </param>
        /// <param name="CopyEnd">
        /// The copy end.
        /// </param>
        /// <param name="topY">
        /// The topy.
        /// </param>
        /// <param name="botY">
        /// The boty.
        /// </param>
        public void ClearArea(SongData inputsong, int CopyStart, int CopyEnd, int topY, int botY)
        {
            inputsong.DoSongEnd();

            int x1 = System.Math.Min(CopyStart, CopyEnd);
            int x2 = System.Math.Max(CopyStart, CopyEnd);
            int y1 = System.Math.Max(topY, botY);
            int y2 = System.Math.Min(topY, botY);

            int xcounter = -1;
            for (int xpos = x1; xpos <= x2; xpos++)
            {
                xcounter++;

                for (int ypos = y2; ypos <= y1; ypos++)
                {
                    if (xpos < inputsong.SongLength) inputsong.SafeSetBlock(xpos, ypos, null);
                }
            }
        }

        public int YPositionToOrderedChannel(SongData inputSong,int ypos)
        {
            int count = -1;
            for (int index = 0; index <= ypos; index++)
            {
                if (inputSong.LaneHolders[index].Channel!=null)
                {
                    count++;
                }
            }

            return count;
        }

        public class CopyBufferModel
        {
            public SongData.BlockData[,] CopyData;
            public Vector2 Source;
        }
     
        /// <summary>
        /// The make copy buffer.
        /// </summary>
        /// <param name="inputsong">
        /// The inputsong.
        /// </param>
        /// <param name="CopyStart">
        /// The copy start.
        /// </param>
        /// <param name="CopyEnd">
        /// The copy end.
        /// </param>
        /// <param name="topY">
        /// The topy.
        /// </param>
        /// <param name="botY">
        /// The boty.
        /// </param>
        /// <returns>
        /// </returns>
        public CopyBufferModel MakeCopyBuffer(SongData inputsong, int CopyStart, int CopyEnd, int topY, int botY)
        {
            int topYraw = YPositionToOrderedChannel(inputsong, topY);
            int botYraw = YPositionToOrderedChannel(inputsong, botY);

            inputsong.DoSongEnd();

            int YMax = System.Math.Max(topYraw, botYraw);
            int YMin = System.Math.Min(topYraw, botYraw);
            int XMin = System.Math.Min(CopyStart, CopyEnd);

            // Limit extent of copy to the length of the song.
            int XMax = System.Math.Min(inputsong.SongLength, System.Math.Max(CopyStart, CopyEnd));


            int SizeX = System.Math.Abs(CopyEnd - CopyStart);
            int SizeY = YMax - YMin;
            CopyBufferModel CopyData = new CopyBufferModel { Source = new Vector2(CopyStart, YMin), CopyData = new SongData.BlockData[SizeX + 1, SizeY + 1] };

            int xcounter = -1;
            for (int xpos = XMin; xpos <= XMax; xpos++)
            {
                xcounter++;

                int ycounter = -1;
                for (int ypos = YMin; ypos <= YMax; ypos++)
                {
                    ycounter++;

                    SongData.Channel ChannelToProceses = inputsong.OrderedChannels[ypos];
                    CopyData.CopyData[xcounter, ycounter] = new SongData.BlockData(inputsong.SafeGetBlock(xpos, ChannelToProceses));// Copy of block
                   
                }
            }

            return CopyData;
        }

        /// <summary>
        /// The paste overwrite.
        /// </summary>
        /// <param name="inputsong">
        /// The inputsong.
        /// </param>
        /// <param name="copybuffer">
        /// The copybuffer.
        /// </param>
        /// <param name="xpos">
        /// The xpos.
        /// </param>
        /// <param name="yposui">
        /// The yposui.
        /// </param>
        public void PasteOverwrite(ref SongData inputsong, CopyBufferModel copybuffer, int xpos, int yposui)
        {
            int ypos = YPositionToOrderedChannel(inputsong, yposui);

            int sizeY = copybuffer.CopyData.GetLength(1);

            for (int ycount = 0; ycount < sizeY && ypos + ycount < inputsong.Channels.Count(); ycount++)
            {
                var local = inputsong.Channels[ypos + ycount];
                if (local.ChannelFormat == inputsong.Channels[(int)copybuffer.Source.Y + ycount].ChannelFormat)
                {
                    for (int xcount = 0; xcount < copybuffer.CopyData.GetLength(0); xcount++)
                    {
                        inputsong.SafeSetBlock(xpos + xcount, ypos + ycount, copybuffer.CopyData[xcount, ycount]);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// The load file dates.
        /// </summary>
        /// <param name="saveDevice">
        /// The save device.
        /// </param>
        /// <param name="fileList">
        /// The file list.
        /// </param>
        /// <returns>
        /// The <see cref="DateTime[]"/>.
        /// </returns>
        public System.DateTime[] LoadFileDates(SaveDevice saveDevice, string[] fileList)
        {
            if (fileList.Length > 0)
            {
                if (fileList[0] != "No files...")
                {
                    System.DateTime[] filedatelist = new System.DateTime[fileList.Length + 1];
                    for (int index = 0; index < fileList.Length; index++)
                    {
                        string filename = fileList[index];
                        string fullPath = saveDevice.BuildPath(filename);
                        filedatelist[index] = System.Convert.ToDateTime("01/01/1971");
                    }

                    return filedatelist;
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// The load files.
        /// </summary>
        /// <param name="saveDevice">
        /// The save device.
        /// </param>
        /// <returns>
        /// The file entries.
        /// </returns>
        public IEnumerable<DirObject> LoadFiles(SaveDevice saveDevice)
        {
            return LoadFiles(saveDevice, "");
        }

        public IEnumerable<DirObject> LoadFiles(SaveDevice saveDevice, string Folder)
        {
            System.Diagnostics.Debug.WriteLine(" *** LOAD FILES *** " + Folder);
            var t = saveDevice.GetFilesExtended(Folder + "\\", ".EZ5");
            if (t != null)
            {
                return t;
            }
            else
            {
                var q = new DirObject
                {
                    Filename = "No Files...",
                    DateModified = System.Convert.ToDateTime("01/01/1970"),
                    DateCreated = System.Convert.ToDateTime("01/01/1970"),
                    Details = ""
                };
                return new List<DirObject> { q };
            }
        }
    }
}
