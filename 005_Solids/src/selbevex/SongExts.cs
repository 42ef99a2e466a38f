/*
 * Flattens a song's channels into an ordered list of display rows. Each channel, sorted by
 * Position, contributes its own row, then a trigger-effect row when pro automation is on and the
 * channel shows it, then one row per visible automation lane. UpdateHolders stores a freshly built
 * list on the song and does not track later changes.
 */
using System.Collections.Generic;
using System.Linq;

namespace selbevex
{
    public static class SongExtensions
    {
        public static List<DummyChannelHolder> GetLanes(this SongData song)
        {
            var all = new List<DummyChannelHolder>();

            // Channels at Positions 2 and 0, where channel 0 has two visible lanes and pro
            // automation is off, give: channel 0, its two lanes, then channel 2.
            foreach (var chan in song.Channels.OrderBy(x => x.Position))
            {
                all.Add(new DummyChannelHolder
                {
                    Channel = chan,
                    LaneChannel = chan
                });
                if (song.UsingProAutomation)
                {
                    if (chan.ShowTriggerFx)
                    {
                        all.Add(new DummyChannelHolder
                        {
                            IsTriggerFxLane = true,
                            LaneChannel = chan
                        });
                    }

                }

                // A null lane list adds nothing, and hidden lanes get no row.
                if (chan.AutomationLanes != null)
                    all.AddRange(chan.AutomationLanes.Where(x => x.IsVisible).Select(p => new DummyChannelHolder { Lane = p, LaneChannel = chan }).ToList());
            }
            return all;
        }
        public static void UpdateHolders(this SongData song)
        {
            song.LaneHolders = song.GetLanes();
        }
    }
    /// <summary>
    /// In GetLanes, Channel is set only on a channel's own row, Lane only on automation rows and
    /// IsTriggerFxLane only on trigger-effect rows, while LaneChannel names the owning channel on
    /// every row.
    /// </summary>
    public class DummyChannelHolder
    {
        public bool IsTriggerFxLane = false;
        public SongData.Channel Channel;
        public SongData.Channel.AutomationLane Lane;
        public SongData.Channel LaneChannel;
    }

}
