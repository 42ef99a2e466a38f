/*
 * Plain record pairing a song block with its channel id and position.
 */
using System;

namespace selbevex
{
    public class ChangedBlock
    {
        public int Position;
        public Guid ChannelId;
        public SongData.BlockData SongBlock;
    }
}
