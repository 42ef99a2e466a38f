/*
 * Models a song for JSON storage: tempo, length, metadata and a list of channels, each holding
 * blocks keyed by column, effectors and automation lanes; members marked JsonIgnore hold runtime
 * state such as renderers, filters, peaks and drawing caches. LoadSong reads a file, tries plain
 * JSON and then Funzip-decoded text, normalizes each channel's format and id, installs the result
 * as game.MasterSong and calls TotalProlanesRebuild. That rebuild, and every SetPoint, asks each
 * lane's BuildAutomationSystem to sample ValueAtSegment across whole segments, caching line points
 * and vertices per segment. Block edits copy data through the BlockData copy constructor, mark it
 * dirty and store an undo step on the sequencer screen. SaveSong fills in a default name and
 * author, writes plain JSON, uploads the file and remembers it in the user settings.
 */
using CSCore.DSP;
using SolmeTro;
using System;
using static selbevex.AudioEngine.AudioCore;
using selbevex.AudioEngine.Effects;
using selbevex.AudioEngine.Effects.Effectors;
using selbevex.Helpers;
using selbevex.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static global::valleVio.DataModels;

namespace selbevex
{
    public class SongData
    {
        public class NGAutomationLane
        {
            public string EffectorName
            {
                get { return effectorName; }
                set
                {
                    effectorName = value;
                }
            }
            private string effectorName;
            public int EffectorParam { get; set; }
            /// <summary>
            /// Each new instance gets a fresh Guid; a value present in the JSON overwrites it
            /// during deserialization.
            /// </summary>
            public Guid Id { get; set; } = Guid.NewGuid();
        }

        /// <summary>
        /// Only the effector name is serialized; the live effector is rebuilt from that name.
        /// </summary>
        public class SerializableEffectorShim
        {
            [JsonIgnore]
            public IEffector Effector { get; set; }

            public string EffectorName
            {
                get { return effectorName; }
                // Json.NET sets this on load as well, so deserializing a shim also resolves
                // Effector through EffectorManager.GetEffector.
                set
                {
                    effectorName = value;
                    Effector = EffectorManager.GetEffector(value);
                }
            }

            private string effectorName;
        }

        public class VirtualizedRenderer
        {
            public short[] CachedSample;
            public int CurrentBlock;
        }

        [JsonIgnore]
        public List<DummyChannelHolder> LaneHolders;

        public bool UsingProAutomation { get; set; }

        [JsonIgnore]
        public Dictionary<string, Guid> GlobalHashes { get; set; } = new Dictionary<string, Guid>();

        private IPitchEngine pitchEngine;

        [JsonIgnore]
        public IPitchEngine PitchEngine
        {
            // Lazily falls back to the "FFTStretch" engine the first time the engine is read while
            // unset.
            get
            {
                if (pitchEngine == null)
                {
                    PitchEngine = PitchEngineManager.Get("FFTStretch");
                }

                return pitchEngine;
            }
            set => pitchEngine = value;
        }

        public string PitchEngineName
        {
            // Reading this goes through PitchEngine, so it forces the lazy "FFTStretch" default
            // when no engine was set.
            get => PitchEngine.GetType().Name;
            set
            {
                // Called by Json.NET on load, so the stored name is handed to
                // PitchEngineManager.Get to restore the engine.
                PitchEngine = PitchEngineManager.Get(value);
            }
        }
        
        public class Channel
        {
            [JsonIgnore]
            public VirtualizedRenderer VirtualizedRendererLeft;
            [JsonIgnore]
            public VirtualizedRenderer VirtualizedRendererRight;

            [JsonIgnore]
            public VirtualizedRenderer PreVirtualizedRendererLeft;
            [JsonIgnore]
            public VirtualizedRenderer PreVirtualizedRendererRight;

            private Guid id;

            public bool IsMaster;

            public ObservableCollection<SerializableEffectorShim> Effectors { get; set; } = new ObservableCollection<SerializableEffectorShim>();

            /// <summary>
            /// Any value other than Left, not only Right, selects the right renderer.
            /// </summary>
            public VirtualizedRenderer GetVirtualizedRenderer(NGPackStorage.NGLoopModel.ChannelRequired required)
            {
                return required == NGPackStorage.NGLoopModel.ChannelRequired.Left ? VirtualizedRendererLeft : VirtualizedRendererRight;
            }


            public string ReverbType { get; set; } = "Big Room";

            public int LeftEchoTicks { get; set; } = 3;
            public int RightEchoTicks { get; set; } = 3;

            /// <summary>
            /// The master channel built by SongData(true) uses -1 here.
            /// </summary>
            public int Position = 0;
            /// <summary>
            /// May arrive with a path prefix; LoadSong keeps only the part after the last '/'.
            /// </summary>
            public string ChannelFormat;
            public FilterDo RedFilter;
            public FilterDo BlueFilter;

            /// <summary>
            /// Keyed by block column; a key can map to null, which SafeGetBlockVirtualizedX
            /// replaces with an empty block.
            /// </summary>
            public System.Collections.Generic.Dictionary<int, BlockData> Blocks = new System.Collections.Generic.Dictionary<int, BlockData>();	
            [JsonIgnore]
            public LowpassFilter LowpassFilter = new LowpassFilter(44100, 1000f);
            [JsonIgnore]
            public HighpassFilter HighpassFilter = new HighpassFilter(44100, 4000); 
            [JsonIgnore]
            public System.Collections.Generic.Dictionary<string, short[]> Peaks = new System.Collections.Generic.Dictionary<string, short[]>();
            [JsonIgnore]
            internal StereoBuffer PreRenderBuffer = new StereoBuffer();

            /// <summary>
            /// Makes sure every effector on this channel has one lane per parameter. For each
            /// effector, if it owns fewer lanes than GetParams returns, all of its lanes are
            /// removed and rebuilt, one per parameter, each with a single point at segment 0
            /// spanning 0 to the parameter default. Example: an effector with 3 parameters and 2
            /// lanes loses both lanes, including their points, and gets 3 fresh ones. Equal or
            /// larger counts are left alone, and the final CleanDuplicateLanes pass trims extra
            /// lanes per parameter.
            /// </summary>
            public void SyncEffectorLanes()
            {
                foreach (var effector in Effectors)
                {
                    var ep = effector.Effector.GetParams();


                    // The lane list is created here, so a channel without effectors can keep a
                    // null AutomationLanes.
                    if (AutomationLanes == null)
                    {
                        AutomationLanes = new System.Collections.Generic.List<AutomationLane>();
                    }

                    // This is a deferred query over AutomationLanes; the ToList below snapshots it
                    // because removing from the list while enumerating the live query would throw.
                    var lanes=AutomationLanes.Where(x=>x.Effector==effector.EffectorName);
                    if (lanes.Count() < ep.Length)
                    {
                        foreach (var lane in lanes.ToList())
                        {
                            AutomationLanes.Remove(lane);
                        }

                        // The lane's parameter index follows the order of GetParams.
                        int i = 0;
                        foreach (var param in ep)
                        {
                            AutomationLanes.Add(new AutomationLane()
                            {
                                Effector = effector.EffectorName,
                                EffectorParam = i,
                                AutomationPoints = new System.Collections.Generic.List<AutomationLane.AutomationPoint>()
                                {
                                    new AutomationLane.AutomationPoint()
                                    {
                                        Id = Guid.NewGuid(),
                                        Segment = 0f,
                                        Lower=0.0f,
                                        Upper = param.DefaultValue
                                    }
                                },
                                OverrideValue = param.DefaultValue,
                                Color = param.Color
                            });
                            i++;
                        }
                    }

                }
                
                // Runs once after all effectors, collapsing any lanes that share an effector and
                // parameter index.
                CleanDuplicateLanes();
            }

            /// <summary>
            /// For each effector name and each parameter index 0 to GetParams length minus 1, keeps
            /// the lane with the most automation points and removes the others; on a tie the
            /// earliest lane in the list wins. Example: two lanes for parameter 1 with 1 and 5
            /// points leave only the 5-point lane. Lanes whose index falls outside that range are
            /// never examined, and a null or empty lane list returns immediately.
            /// </summary>
            public void CleanDuplicateLanes()
            {
                if (AutomationLanes == null) return;
                if (AutomationLanes.Count == 0) return;
                // GroupBy buffers the whole list on first enumeration, so the removals below do
                // not disturb this loop.
                var q=AutomationLanes.GroupBy(p => p.Effector);
                foreach (var automationLanes in q)
                {
                   var e=EffectorManager.GetEffector(automationLanes.Key);
                   var eps=e.GetParams();
                   for (int i = 0; i < eps.Length; i++)
                   {
                       // Snapshot with ToList so that removing from AutomationLanes inside the
                       // loop does not break enumeration of these candidates.
                       var lanes = AutomationLanes.Where(p => p.Effector == automationLanes.Key&&p.EffectorParam==i).ToList();
                       if (lanes.Count > 1)
                       {
                           var keeper = lanes[0];
                           for (int a = 1; a < lanes.Count; a++)
                           {
                               // The lifted comparison is false when either point list is null, so
                               // a lane with a null list neither replaces the keeper nor gets
                               // replaced by a later lane.
                               if (lanes[a].AutomationPoints?.Count > keeper.AutomationPoints?.Count)
                               {
                                   keeper = lanes[a];
                               }
                           }
                           foreach (var whateverelse in lanes.Where(p=>p!=keeper))
                           {
                               AutomationLanes.Remove(whateverelse);
                           }
                       }
                   }

                   
                }


            }

            public float LeftPeak = 0f;
            public float RightPeak = 0f;

            public float LeftPeakDecay = 0f;
            public float RightPeakDecay= 0f;

            [JsonIgnore]
            public DateTime MixerLastChanged;

            public bool IsMuted;

            public bool IsSolo;

            /// <summary>
            /// The first read of an empty id assigns a new Guid, so the property never returns
            /// Guid.Empty and stays stable for the instance afterwards.
            /// </summary>
            public Guid Id
            {
                get
                {
                    if(id==Guid.Empty)
                    {
                        id = Guid.NewGuid();
                    }

                    return id;
                }
                set
                {
                    id = value;
                }
            }

            [JsonIgnore]
            public SoundEffectInstance CurrentlyPlaying;

            [JsonIgnore]
            public short[] EchoCacheLeft;
            [JsonIgnore]
            public short[] EchoCacheRight;

            private float mixer = 0.75f;
            /// <summary>
            /// Defaults to 0.75; every assignment, including the one made while deserializing,
            /// stamps MixerLastChanged with the local time.
            /// </summary>
            public float Mixer
            {
                get => mixer;
                set
                {
                    mixer = value;
                    MixerLastChanged = DateTime.Now;
                }
            }

            public Guid? SideChainSource { get; set; }
            private string name;

            public string Name
            {
                // A blank name is derived from the pack's channel types: start from the type named
                // "Master" (First throws if there is none), then prefer a case-insensitive match
                // on ChannelFormat. The result is cached in name, so it is saved with the song
                // from then on.
                get
                {
                    if(String.IsNullOrWhiteSpace(name))
                    {
                        var format = SelbevexCoreGame.GameShortCut.NGPackStorage.ChannelTypes.First(x => x.Name == "Master");
                        if (ChannelFormat != null)
                        {
                            format = SelbevexCoreGame.GameShortCut.NGPackStorage.ChannelTypes.FirstOrDefault(x => x.Name.ToLower() == ChannelFormat.ToLower()) ?? format;
                        }
                        name = format.PrettyNameName;
                    }

                    return name;
                }
                set => name = value;
            }

            /// <summary>
            /// Has no initializer and may be null after loading; SyncEffectorLanes creates it,
            /// while CleanDuplicateLanes and TotalProlanesRebuild skip a null list.
            /// </summary>
            public System.Collections.Generic.List<AutomationLane> AutomationLanes { get; set; }
            public string ActiveEffector { get; set; }
            public int ActiveLane { get; set; }
            public bool ShowTriggerFx { get; set; }

            public class AutomationLane
            {
                /// <summary>
                /// Matches SerializableEffectorShim.EffectorName; lanes are grouped and looked up
                /// by this string.
                /// </summary>
                public string Effector { get; set; }
                public int EffectorParam { get; set; }
                public List<AutomationPoint> AutomationPoints { get; set; }=new List<AutomationPoint>();

                /// <summary>
                /// Removes points whose Segment equals the point just before them in list order.
                /// Only neighbouring duplicates are caught, so the list needs to be sorted first:
                /// segments 0, 0, 1, 0 lose only the second 0, because the last one follows a 1.
                /// </summary>
                public void RemoveDupes()
                {
                    var list = new List<AutomationPoint>();
                    float last=-1;
                    foreach (var p in AutomationPoints)
                    {
                        if (p.Segment != last)
                        {
                            last= p.Segment;
                        }
                        else
                        {
                            list.Add(p);
                        }
                    }

                    foreach (var automationPoint in list)
                    {
                        AutomationPoints.Remove(automationPoint);
                    }
                }

                /// <summary>
                /// Keyed by whole segment index and filled by BuildAutomationSystem; its line
                /// points are not saved, so TotalProlanesRebuild refills them after a load.
                /// </summary>
                public Dictionary<int,AutomationSystem> AutomationSystems=new  Dictionary<int, AutomationSystem>();

                public Dictionary<int, VertexPositionColor[]> VertexPoints { get; set; }

                /// <summary>
                /// Samples ValueAtSegment from seg up to seg + 1 in steps of resolution; the
                /// default 1/32 is exact in binary and gives 32 samples per segment. Each sample
                /// stores its offset inside the segment and the value, e.g. seg 3 at 3.5 gives
                /// (0.5, ValueAtSegment(3.5)). Vertices flip Y to 1 minus the value so that high
                /// values are drawn at the top. Both caches for seg are created or replaced.
                /// </summary>
                public void BuildAutomationSystem(int seg,float resolution=.03125f)
                {
                    var founds = new List<Vector2>();

                    for (float i = seg; i < seg+1; i+= resolution)
                    {
                        founds.Add(new Vector2(i-seg, ValueAtSegment(i)));
                    }

                    var cell = new ColouredLinePointList();
                    VertexPositionColor[] vp = new VertexPositionColor[founds.Count];
                    int f = 0;
                    foreach (var found in founds)
                    {
                        cell.Points.Add(new ColouredLinePointList.ColouredLinePoint(found, Color));
                        vp[f] = new VertexPositionColor(new Vector3(found.X, 1f-found.Y, 0), Color);
                        f++;
                    }

                    if (AutomationSystems.ContainsKey(seg))
                    {
                        AutomationSystems[seg].AutomationPoints = cell;
                    }
                    else
                    {
                        AutomationSystems.Add(seg, new AutomationSystem()
                        {
                            AutomationPoints = cell
                        });
                    }

                    // VertexPoints has no initializer and can come back null from JSON, so it is
                    // created on first use.
                    if (VertexPoints == null)
                    {
                        VertexPoints = new Dictionary<int, VertexPositionColor[]>();
                    }

                    if (VertexPoints.ContainsKey(seg))
                    {
                        VertexPoints[seg] = vp;
                    }
                    else
                    {
                        VertexPoints.Add(seg, vp);
                    }
                }


                /// <summary>
                /// Set from the effector parameter colour in SyncEffectorLanes and applied to both
                /// the line points and the vertices.
                /// </summary>
                public Color Color { get; set; }
                public bool IsVisible { get; set; }

                /// <summary>
                /// SyncEffectorLanes initializes this to the parameter's default value.
                /// </summary>
                public float OverrideValue { get; set; }

                /// <summary>
                /// Sets the upper value, or the lower one when lower is true, at segment. An
                /// existing point at exactly that segment is edited in place; otherwise a new point
                /// is created from the interpolated values, takes its trick settings from a
                /// neighbour and the list is re-sorted. In both cases Lower is clamped to Upper:
                /// setting Lower 0.9 where Upper is 0.6 stores 0.6. Every segment of the master
                /// song is then rebuilt.
                /// </summary>
                public void SetPoint(float segment, float val,bool lower=false)
                {
                   var before = PointToLeftOrHere(segment);
                   var after = PointToRight(segment);
                   var present = PointHere(segment);
                   if (present != null)
                   {
                       if (lower)
                       {
                           present.Lower = val;
                       }
                       else
                       {
                           present.Upper = val;
                       }

                       if (present.Lower > present.Upper)
                       {
                           present.Lower = present.Upper;
                       }
                   }
                   else
                   {
                       // PointAtSegment looks for neighbours around the whole part of segment, so
                       // the starting values come from points on either side of that integer.
                       var up = PointAtSegment(segment);
                       var down = PointAtSegment(segment,true);

                       // Only the edited side takes val; the other side keeps its interpolated
                       // value.
                       if (lower)
                       {
                           down = val;
                       }
                       else
                       {
                           up = val;
                       }

                       if (down > up)
                       {
                           down = up;
                       }
                       // A new point copies its trick settings from the nearest point at or left
                       // of it, or from the first point to its right when nothing lies left; with
                       // no points at all it has no trick.
                       int trick = 0;
                       float trickshift = 0;
                       float trickSpeed = 0;
                       if (before != null)
                       {
                             trick = before.Trick;
                             trickshift = before.TrickShift;
                             trickSpeed = before.TrickSpeed;
                       }
                       if (before == null && after != null)
                       {
                           trick = after.Trick;
                           trickshift = after.TrickShift;
                           trickSpeed = after.TrickSpeed;
                       }
                       AutomationPoints.Add(new AutomationPoint()
                       {
                           Id = Guid.NewGuid(),
                           Upper = up,
                           Lower = down,
                           Segment = segment,
                           Trick=trick,
                           TrickSpeed = trickSpeed,
                           TrickShift = trickshift
                       });
                       // OrderBy with ToList creates a new list, so any reference to the old
                       // AutomationPoints list no longer sees later points.
                       AutomationPoints = AutomationPoints.OrderBy(x => x.Segment).ToList();
                   }

                   // Rebuilds SongLength × 4 segments of MasterSong, not of the song owning this
                   // lane; with SongLength 16 that is 64 segments and 2048 ValueAtSegment calls,
                   // each of which sorts the points.
                   for (int j = 0; j < SelbevexCoreGame.GameShortCut.MasterSong.SongLength * 4; j++)
                   {
                       BuildAutomationSystem(j);
                   }
                }

                public class AutomationPoint
                {
                    public Guid Id { get; set; }
                    /// <summary>
                    /// Position in segments, possibly fractional; one unit of SongLength spans four
                    /// segments.
                    /// </summary>
                    public float Segment { get; set; }

                    public float Upper { get; set; }

                    /// <summary>
                    /// SetPoint keeps this at or below Upper; without a trick only Upper is used
                    /// for the value.
                    /// </summary>
                    public float Lower { get; set; }

                    /// <summary>
                    /// 0 means no trick; a positive value is matched against the Index of
                    /// ATSManager.Tricks.
                    /// </summary>
                    public int Trick { get; set; }
                    public float TrickShift { get; set; }
                    public float TrickSpeed { get; set; }
                }

                /// <summary>
                /// Each lookup sorts the whole list, so these helpers work on unsorted lists and
                /// return null when no point qualifies.
                /// </summary>
                public AutomationPoint PointToLeft(float segment)
                {
                    return AutomationPoints.OrderByDescending(x => x.Segment).FirstOrDefault(x => x.Segment < segment);
                }

                public AutomationPoint PointToRight(float segment)
                {
                    return AutomationPoints.OrderBy(x => x.Segment).FirstOrDefault(x => x.Segment > segment);
                }
				
				public AutomationPoint NearestPoint(float segment)
				{
					// OrderBy is stable, so with equal distances the point that comes first in the
					// list wins; an empty list gives null.
					return AutomationPoints.OrderBy(x => Math.Abs(x.Segment - segment)).FirstOrDefault();
				}

                public AutomationPoint PointToLeftOrHere(float segment)
                {
                    return AutomationPoints.OrderByDescending(x => x.Segment).FirstOrDefault(x => x.Segment <= segment);
                }

                public AutomationPoint PointToRightOrHere(float segment)
                {
                    return AutomationPoints.OrderBy(x => x.Segment).FirstOrDefault(x => x.Segment >= segment);
                }

                public AutomationPoint PointHere(float segment)
                {
                    // Uses exact float equality, so only a point stored at precisely this segment
                    // is found.
                    return AutomationPoints.OrderBy(x => x.Segment).FirstOrDefault(x => x.Segment == segment);
                }

                /// <summary>
                /// Interpolates the upper or lower value, but finds its neighbours around
                /// (int)segment rather than segment. Example: points at 1 (Upper 0.2) and 3 (Upper
                /// 0.6), segment 2.5: delta 2, relative 1.5, factor 0.75, giving 0.5. A point lying
                /// exactly on the integer is on neither side. With only one neighbour both sides
                /// become that point and its value is returned; with no points the result is 0.
                /// </summary>
                public float PointAtSegment(float segment,bool lower=false)
                {
                    var left = PointToLeft((int)segment);
                    var right = PointToRight((int)segment);
                    if(left==null)left = right;
                    if (right == null)right= left;
                    if(right==null)return 0;
                    var delta = right.Segment - left.Segment;
                    var relative = segment - left.Segment;
                    // When both sides are the same point, relative and delta are both 0, and the
                    // resulting NaN factor is reset to 0 below.
                    if (left.Id == right.Id) relative = 0;
                    var factor = relative / delta;
                    if (float.IsNaN(factor))
                    {
                        factor = 0;
                    }

                    
                    if (!lower)
                        return MathHelper.Lerp(left.Upper, right.Upper, factor);
                    else
                        return MathHelper.Lerp(left.Lower, right.Lower, factor);


                }

                /// <summary>
                /// Returns the lane value at a fractional segment. A point exactly at segment
                /// counts as the left neighbour, so its own value comes back with factor 0. Without
                /// a trick the result is the interpolated Upper; with one neighbour it is that
                /// point's value, and with no points it is 0. The BenchMark scope is disposed on
                /// every return path, including that early 0.
                /// </summary>
                public float ValueAtSegment(float segment)
                {

                    using (new BenchMark("", "ValueAtSegment"))
                    {
                        var returnthis = 0f;
                        var left = PointToLeftOrHere(segment);
                        var right = PointToRight(segment);

                        if (left == null && right != null) left = right;

                        if (right == null) right = left;

                        if (right == null)
                            return 0;

                        var delta = right.Segment - left.Segment;
                        var relative = segment - left.Segment;
                        if (left.Id == right.Id) relative = 0;
                        var factor = relative / delta;

                        if (float.IsNaN(factor))
                        {
                            factor = 0;
                        }

                        // Upper and Lower are interpolated separately; the pair forms the band a
                        // trick moves within.
                        var maxed = MathHelper.Lerp(left.Upper, right.Upper, factor);
                        var minned = MathHelper.Lerp(left.Lower, right.Lower, factor);
                        var calced = maxed;

                        // The trick comes from the left point, or from the right point when
                        // nothing lies to the left.
                        if (left.Trick > 0)
                        {  
                            var trk = ATSManager.Tricks.First(x => x.Index == left.Trick);
                            // One trick cycle lasts TrickSpeed / 4 segments. Example: TrickSpeed 2
                            // gives a 0.5 period, so segment 1.3 with no shift leaves 0.3 and a
                            // phase of 0.6; with Upper 0.8 and Lower 0.2 the result is 0.2 + 0.6 ×
                            // g, where g is NormalizedProcess(0.6). A TrickSpeed of 0 makes the
                            // modulus produce NaN, which is passed on.
                            var trickSpeed = left.TrickSpeed / 4f;

                            var posit = (segment + left.TrickShift) % trickSpeed;
                            var perc = posit / (trickSpeed);
                            var delt = (maxed - minned);
                            var galf = trk.NormalizedProcess(perc);
                            var setraPost = (galf * delt) + minned;
                            calced = setraPost;
                        }

                        returnthis = calced;

                        return returnthis;
                    }
                }
            }

        }

        public bool Normalize { get; set; } = false;

        /// <summary>
        /// Treats each SongLength unit as four beats: SongLength 32 at 128 BPM gives 128 / 128, one
        /// minute.
        /// </summary>
        public TimeSpan SongLengthTimeSpan
        {
            get
            {
                double mins = SongLength*4f / BPM ;
                
                System.TimeSpan t = TimeSpan.FromMinutes(mins);

                return t;

            }
        }


        private int bpm;

        /// <summary>
        /// Row indices given to MoveBlock and SafeSetBlock(int, int, …) index this list, which is
        /// exposed as OrderedChannels and kept apart from Channels.
        /// </summary>
        public List<Channel> OrderChannelsSetter = new List<Channel>();

        /// <summary>
        /// Refills every lane's per-segment cache for segments 0 to SongLength × 4 − 1; channels
        /// with null or empty lane lists are skipped.
        /// </summary>
        public void TotalProlanesRebuild()
        {
            for (int i = 0; i < SongLength*4; i++)
            {
                foreach (var c in Channels.Where(x => x.AutomationLanes?.Count > 0))
                {
                    foreach (var al in c.AutomationLanes)
                    {
                        al.BuildAutomationSystem(i);
                    }
                }
            }
        }

        [JsonIgnore] public Action OnChange;
        
        public Guid UID { get; set; }
        public string Folder { get; set; }
        public DateTime LastModified { get; set; }

        public string Name { get; set; }

        public string Blurb { get; set; }

        public string Author { get; set; }

        public float Freq { get; set; }

        public int TopY { get; set; }

        public int BotY { get; set; }

        public int BPM
        {
            get => bpm;
            // Clamped to 15–200, also when loading: 250 is stored as 200 and 10 as 15.
            set {bpm = Math.Min(200, Math.Max(15, value));}
        }

        public bool FFT { get; set; }

        public int SongLength { get; set; }

        public bool TimeStretch { get; set; }

        public List<Channel> Channels { get; set; }

        [JsonIgnore] public List<Channel> OrderedChannels => OrderChannelsSetter;

        private string fileName;
        public string FileName
        {
            get => fileName;
            // Besides storing the name, the setter updates the window title; any exception from
            // that, for example when no game instance exists yet, is ignored so that the
            // assignment still succeeds.
            set
            {
                fileName = value;
                try
                {
                    SelbevexCoreGame.GameShortCut.WindowTitle = "selbevex 3.0 - " + SelbevexCoreGame.GameShortCut.UpdateChecker.ActuallyVersionInstalled + " - " + value;
                }
                catch
                {
                    
                }
                
            }
        }


        public string FileSystemPath { get; set; }

        public bool HasSyncToCloud { get; set; }
        public bool IsFolder { get; set; }

        /// <summary>
        /// Throws when no channel has IsMaster set.
        /// </summary>
        [JsonIgnore]
        public Channel MasterChannel => Channels.First(x => x.IsMaster);
        
        /// <summary>
        /// Used by Json.NET; Channels stays null and the bpm field stays 0 until the JSON supplies
        /// them.
        /// </summary>
        public SongData()
        {
        }

        /// <summary>
        /// Builds a new song with only a master channel, at position -1 with the shared
        /// Solids.VizGuid id, at 98 BPM; the author is the signed-in user's name when ValleVio is
        /// authenticated.
        /// </summary>
        public SongData(bool fresh)
        {
            Channels = new List<Channel>()
            {
                new Channel()
                {
                    IsMaster = true, 
                    Position = -1, 
                    Blocks = new System.Collections.Generic.Dictionary<int, BlockData>(),
                    ChannelFormat = "master",
                    Id= Solids.VizGuid
                }
            };
            BPM = 98;
            Name = "Untitled";
            if (SelbevexCoreGame.GameShortCut?.ValleVio != null && SelbevexCoreGame.GameShortCut.ValleVio.Authenticated)
            {
                Author = SelbevexCoreGame.GameShortCut.ValleVio.UserName;
            }
            else
            {
                Author = "Unknown Artist";
            }

            UID = Guid.NewGuid();
            LastModified=DateTime.Now;
            FFT = false;
            TimeStretch = false;
        }

        public static void OpenSong(SelbevexCoreGame game)
        {
        }


        /// <summary>
        /// Loads a song file into game.MasterSong. Every failure is caught and shown as a "Failed
        /// to load song" alert, and MasterSong is not replaced when the failure comes before the
        /// assignment. Loading also stops early, without an alert, when a channel needs a product
        /// that is not installed.
        /// </summary>
        public static void LoadSong(string ofdFileName, SelbevexCoreGame game)
        {
            try
            {
                var filename = ofdFileName;
                string json = System.IO.File.ReadAllText(filename);

                SongData metaData = null;
                try
                {

                    // Plain JSON is tried first; if that throws, the text is treated as
                    // Funzip-compressed and parsed again, and a second failure reaches the outer
                    // catch.
                    metaData = JsonConvert.DeserializeObject<SongData>(json);
                }
                catch
                {
                    json = Funzip.UnZip(json);
                    metaData = JsonConvert.DeserializeObject<SongData>(json);
                }


                metaData.FileSystemPath = ofdFileName;
                foreach (var c in metaData.Channels)
                {
                    // Lanes are de-duplicated per channel before the format is looked at.
                    c.CleanDuplicateLanes();

                    // Keeps only the part after the last '/', e.g. "packs/drums_01" becomes
                    // "drums_01".
                    c.ChannelFormat = c.ChannelFormat?.Split('/').Last();
                    Debug.WriteLine(c.ChannelFormat);
                    // A null format or "master" in any case goes to the else branch, which gives
                    // the channel the master id.
                    if (c.ChannelFormat != null && c.ChannelFormat.ToLower() != "master")
                    {
                        var channelToUse = game.NGPackStorage.ChannelTypes.FirstOrDefault(x =>
                            x.Name ==
                            c.ChannelFormat.Split('/').Last());

                       



                        // An unknown channel type names its product through the text before the
                        // first '_', e.g. "he_bass" gives "he".
                        if (channelToUse == null)
                        {


                          var prods =  game.ValleVio.GetProducts();


                          string flc = c.ChannelFormat.Split('/').Last().Split('_').First();
                          if (flc.Length > 4)
                          {
                              flc = flc.Split('/').Last();
                          }

                          // The codes "he" and "20" are mapped to "emhe" and "em20" before
                          // products are matched.
                          if (flc == "he") flc = "emhe";

                          if (flc == "20") flc = "em20";

                          // Matched against FourLetterCode ignoring case; a known product opens
                          // the missing-product screen and abandons the load, while an unknown
                          // code is only logged and loading continues.
                          var prodToUse = prods.FirstOrDefault(x => x.FourLetterCode.ToLower()==flc.ToLower());
                          Debug.WriteLine(prodToUse);
                          if (prodToUse != null)
                          {
                              game.ShowMissingProductUi(prodToUse);
                              return;
                          }
                          else
                          {
                              Debug.WriteLine("I dont know what "+ flc+" is");
                          }
                        }

                    }
                    else
                    {
                        c.Id = Solids.VizGuid;
                    }


                }

                // The song is installed first; the rebuild then refills the line-point caches,
                // which are not saved with the file.
                game.MasterSong = metaData;

                game.MasterSong.TotalProlanesRebuild();
                if (game.Settings.PreloadLoops)
                {
                    // Loops are preloaded on a long-running task that is not awaited, so errors
                    // inside it do not reach the catch below.
                    Task.Factory.StartNew(()=>game.NGPackStorage.LoadUnloadedLoops(game),TaskCreationOptions.LongRunning);
                }
            }
            catch (Exception ex)
            {
                game.EZSetAlert("Failed to load song", ex.Message, AlertTypes.exclamation);
            }
        }

        /// <summary>
        /// Reads a song without installing it. Unlike LoadSong, it decompresses only when the name
        /// ends in ".eez" (case-sensitive); if unzipping fails it logs and parses the raw text.
        /// Read and parse errors propagate to the caller, and channels are not normalized.
        /// </summary>
        public static SongData GetSong(string filename)
        {
            string json = System.IO.File.ReadAllText(filename);
            if (filename.EndsWith(".eez"))
            {
                try
                {
                    json = Funzip.UnZip(json);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
            }
            return JsonConvert.DeserializeObject<SongData>(json);
        }

        public static void SaveSongAs(SongData song)
        {

        }

        public static void SaveSong(string fileName, SongData song)
        {
            // An empty or "untitled" name is replaced by the file name minus its last four
            // characters: "C:\songs\beat.eez" becomes "beat".
            if (string.IsNullOrWhiteSpace(song.Name)||song.Name.ToLower()=="untitled")
            {
                song.Name = fileName.Replace('\\', '/').Split('/').Last();
                song.Name = song.Name.Substring(0, song.Name.Length - 4);
            }
            if (string.IsNullOrWhiteSpace(song.Author) || song.Author.ToLower() == "unknown artist")
            {
                if (SelbevexCoreGame.GameShortCut.ValleVio.Authenticated)
                {
                    song.Author = SelbevexCoreGame.GameShortCut.ValleVio.UserName;
                }
            }

            // Goes through the FileName setter, which also updates the window title.
            song.FileName = fileName;
            song.LastModified = DateTime.Now;

            // Always written as uncompressed JSON, which LoadSong reads on its first attempt.
            var json = JsonConvert.SerializeObject(song);
           
            System.IO.File.WriteAllText(fileName, json);
            SelbevexCoreGame.GameShortCut.ValleVio.UploadSong(fileName, SelbevexCoreGame.GameShortCut.ValleVio.AccessToken);

            if (SelbevexCoreGame.GameShortCut.UserSettings.RememberSong)
            {
                SelbevexCoreGame.GameShortCut.UserSettings.RememberFileName = fileName;
                SelbevexCoreGame.GameShortCut.DoSaveSettings();
            }

            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Moves the block at column x of row y to column dx of row dy, with rows indexing
        /// OrderedChannels. Nothing happens when the source cell is empty or equals the
        /// destination. A block already at the destination is discarded, and a copy made by the
        /// BlockData copy constructor is placed there, so the original object is not reused.
        /// </summary>
        public void MoveBlock(int x, int y, int dx, int dy)
        {
            if(!OrderedChannels[y].Blocks.ContainsKey(x) || (x == dx && y == dy))
            {
                return;
            }

            // The destination key is removed first so that Dictionary.Add cannot throw on an
            // existing key.
            if (OrderedChannels[dy].Blocks.ContainsKey(dx))
            {
                OrderedChannels[dy].Blocks.Remove(dx);
            }

            var block=OrderedChannels[y].Blocks[x];
            BlockData newBlock=new BlockData(block);
            OrderedChannels[dy].Blocks.Add(dx, newBlock);
            OrderedChannels[y].Blocks.Remove(x);
            Debug.WriteLine(string.Format("moved {0},{1} to {2},{3}", x, y, dx, dy));
        }

        public bool TickChanges = true;

        /// <summary>
        /// Converts a column counted in quarter blocks to a block index, e.g. 9 gives Floor(2.25) =
        /// 2 and -1 gives -1. A missing or null block is replaced by an empty one, so the result is
        /// never null and the channel is changed as a side effect.
        /// </summary>
        public BlockData SafeGetBlockVirtualizedX(int virtualizedX,Channel y)
        {
            var x = (int)Math.Floor(virtualizedX / 4f);
            if (!y.Blocks.ContainsKey(x))
            {
                y.Blocks.Add(x, new BlockData());
            }
            if (y.Blocks[x] == null)
            {
                y.Blocks[x] = new BlockData();
            }
            return y.Blocks[x];
        }

        /// <summary>
        /// This exists because nulls are annoying
        /// </summary>
        public BlockData SafeGetBlock(int x,Channel y)
        {
           if (y == null)
           {
               return null;
           }

           // A missing key leaves ret null, so an absent block and a stored null both give null.
           y.Blocks.TryGetValue(x, out var ret);
           return ret;
        }

        /// <summary>
        /// Stores a copy of data at column x of row y in OrderedChannels; a null data becomes an
        /// empty block through the copy constructor. Both the caller's object and the stored copy
        /// are marked dirty. The call returns without change when y is past the last index of
        /// Channels, and it stores an undo step on the sequencer screen unless dontUndo is set.
        /// </summary>
        public void SafeSetBlock(int x, int y, BlockData data, bool dontUndo = false)
        {
            if (Channels.Count - 1 < y) return;
            if(data != null)
                data.IsDirty = true;
            if (OrderedChannels[y] != null)
            {
                if (!OrderedChannels[y].Blocks.ContainsKey(x))
                {
                    OrderedChannels[y].Blocks.Add(x, new BlockData(data));
                }
                else
                {
                    OrderedChannels[y].Blocks[x] = new BlockData(data);
                }

                OrderedChannels[y].Blocks[x].IsDirty = true;

                if (!dontUndo)
                    ScreenManager.GetScreenOfType<SequencerScreen>().StoreUndo(SelbevexCoreGame.GameShortCut);
            }
        }

        /// <summary>
        /// Same as the row-index overload but takes the channel directly; a null channel is
        /// ignored, although a non-null data is still marked dirty.
        /// </summary>
        public void SafeSetBlock(int x, Channel y, BlockData data, bool dontUndo = false)
        {
            if (data != null)
                data.IsDirty = true;
            if (y != null)
            {
                if (!y.Blocks.ContainsKey(x))
                {
                    y.Blocks.Add(x, new BlockData(data));
                }
                else
                {
                    y.Blocks[x] = new BlockData(data);
                }
                y.Blocks[x].IsDirty = true;

                if (!dontUndo)
                    ScreenManager.GetScreenOfType<SequencerScreen>().StoreUndo(SelbevexCoreGame.GameShortCut);
            }
        }

        /// <summary>
        /// Sets SongLength to one past the highest column that holds a block with a Loop.
        /// </summary>
        public void DoSongEnd()
        {
            SongLength = GetSongEnd();
        }

        /// <summary>
        /// Scans a snapshot of Channels for the highest column whose block is non-null and has a
        /// Loop. Example: loops at columns 0, 3 and 7 give 8; a song without loops gives 0.
        /// </summary>
        public int GetSongEnd()
        {
            this.TrimSong();    
            int end = 0; 
            foreach (Channel ch in Channels.ToList())
            {
                if (ch.Blocks.Any())
                {
                    var channelMax =
                        (from p in ch.Blocks where p.Value != null && p.Value.Loop != null select p.Key)
                        .ToDictionary(x => x, x => x);
                    if (channelMax.Any())
                        if (end < channelMax.Max(p=>p.Key)+1)
                        {
                            end = channelMax.Max(p => p.Key)+1;
                        }
                }

            }
            return end;
        }

        public void TrimSong()
        {
        }

        /// <summary>
        /// Turns a tempo into a semitone offset from 98 BPM, rounded to two decimals: 98 gives ln 1
        /// = 0, and 196 gives 0.6931 / 0.05776 = 12.00.
        /// </summary>
        public double calculateSemiTone(float t2)
        {
            float OrigBPM = 98;
            
            double part1 = t2 / OrigBPM;
            
           var part2= Math.Log(part1);
            var part3 = part2 / .0577622689306736;
            var part4 = part3 * 100;
            var part5 = Math.Round(part4);
            var part6 = part5 / 100;
            return part6;
            
        }


        /// <summary>
        /// Returns the semitone offset of thisBPM from calculateSemiTone as a float, e.g. 98 gives
        /// 0.
        /// </summary>
        private float getFreq(float thisBPM)
        {
            float OrigBPM = 98;


            float part1 = OrigBPM / thisBPM;
            float part2 = part1 * 2446;
            double part3 = calculateSemiTone(thisBPM);
            float semi = Convert.ToSingle(part3);
            return semi;
        }

        /// <summary>
        /// Renders set dataSet of a block as 512 samples: four pieces of 128 steps, one per
        /// AutomationDataClass, which together overwrite every entry. Each step blends Start to End
        /// and AmpStart to AmpEnd over the piece and adds the trick's Process at phase ((Pos + step
        /// × Speed) mod 512) / 512, clamped to 0–1. Example: Start 0.2, End 0.6, step 64 gives a
        /// base of 0.4, and with Speed 4 and Pos 0 the phase is 0.5.
        /// </summary>
        public Vector2[] CalculateVertex(BlockData block, int dataSet)
        {
            Vector2[] points = new Vector2[512];
            for (int i = 0; i < 512; i++)
            {
                points[i] = new Vector2(i, 24f);
            }

            int index = 0;
            for (int i = 0; i < 4; i++)
            {
                var automation = block.AutomationSystem[dataSet].Automation[i];
                // A zero speed is replaced by 1 in the stored data, not only in the local value.
                if (automation.TrickSystem.Speed == 0f) automation.TrickSystem.Speed = 1f;
                float speed = automation.TrickSystem.Speed;
                float pos = automation.TrickSystem.Pos;
                int type = automation.TrickSystem.Type;
                float start = automation.Start;
                float end = automation.End;
                float ampStart = automation.AmpStart;
                float ampEnd = automation.AmpEnd;
                var trick = ATSManager.Tricks.First(x => x.Index == type);
                for (float step = 0f; step < 128f; step++)
                {
                    float wrapped = (pos + step * speed) % 512f;
                    float column = index;
                    if (column > 511f) column = 511f;
                    float phase = wrapped / 512f;
                    float progress = step / 128f;
                    float amp = MathHelper.Lerp(ampStart, ampEnd, progress);
                    float baseValue = MathHelper.Lerp(start, end, progress);
                    float value = baseValue + trick.Process(phase) * amp;
                    if (value > 1f) value = 1f;
                    if (value < 0f) value = 0f;
                    points[index] = new Vector2(column, value);
                    index++;
                }
            }

            var lineList = new ColouredLinePointList();
            for (int i = 0; i < 512; i++)
            {
                // Flips Y and scales it to 512 pixels before Simplify and MoveToFractional(512,
                // 512), then caches the result on the set; the unflipped samples are returned.
                lineList.Points.Add(new ColouredLinePointList.ColouredLinePoint(new Vector2(i, (1f - points[i].Y) * 512f), Color.White));
            }
            lineList.Simplify();
            lineList.MoveToFractional(512, 512);
            block.AutomationSystem[dataSet].AutomationPoints = lineList;
            return points;
        }

        /// <summary>
        /// Loads the song, points it at the new folder, deletes the original file and then saves it
        /// through Library.SaveLocal; the UID is kept.
        /// </summary>
        public static void MoveSong(string path, string newPath)
        {
            var song = GetSong(path);
            song.LastModified = DateTime.Now;
            song.Folder = newPath;
            System.IO.File.Delete(path);
            SelbevexCoreGame.GameShortCut.Library.SaveLocal(song, true);
        }

        /// <summary>
        /// Like MoveSong, but keeps the original file and gives the copy a new UID so the two are
        /// told apart.
        /// </summary>
        public static void CopySong(string path, string newPath)
        {
            var song = GetSong(path);
            song.UID = Guid.NewGuid();
            song.LastModified = DateTime.Now;
            song.Folder = newPath;
            SelbevexCoreGame.GameShortCut.Library.SaveLocal(song, true);
        }

        public class SliceModel
        {
            public List<TriggerFXData> TriggerFx { get; set; } = new List<TriggerFXData>();
        }

        public class AutomationDataClass
        {
            public float Start { get; set; }
            public float End { get; set; }

            public float AmpStart { get; set; }
            public float AmpEnd { get; set; }

            public TrickSystem TrickSystem { get; set; } = new TrickSystem();

            /// <summary>
            /// A parameterless piece sits at 0.75 with full amplitude 1 at both ends.
            /// </summary>
            public AutomationDataClass()
            {
                Start = 0.75f;
                End = 0.75f;
                AmpStart = 1f;
                AmpEnd = 1f;
            }

            /// <summary>
            /// AmpStart and AmpEnd stay 0 here, so CalculateVertex adds no trick shape to pieces
            /// built this way.
            /// </summary>
            public AutomationDataClass(float start, float end)
            {
                Start = start;
                End = end;
            }
        }

        public class AutomationSystemHolderForNextGen
        {
            public Guid LaneId { get; set; }
            public AutomationSystem AutomationSystem { get; set; } = new AutomationSystem();
        }

        public class AutomationSystem
        {
            public AutomationDataClass[] Automation = new AutomationDataClass[4];

            [JsonIgnore]
            public ColouredLinePointList AutomationPoints { get; set; }

            [JsonIgnore]
            public Vector2[] AutomationPointData { get; set; }

            private bool vertexValid;

            [JsonIgnore]
            public bool VertexValid
            {
                get => vertexValid;
                set
                {
                    vertexValid = value;
                }
            }

            public AutomationSystem()
            {
            }

            /// <summary>
            /// Fills all four pieces with a level chosen by type: 0 gives 0.75, 1 and 2 give 1, and
            /// 3 gives 0; any other value leaves all four null. BlockData passes 0 to 3, so each of
            /// its four sets starts at its own level.
            /// </summary>
            public AutomationSystem(int AutomationType)
            {
                VertexValid = false;
                for (int j = 0; j < 4; j++)
                {
                    if (AutomationType == 0) Automation[j] = new AutomationDataClass(0.75f, 0.75f);
                    if (AutomationType == 1) Automation[j] = new AutomationDataClass(1f, 1f);
                    if (AutomationType == 2) Automation[j] = new AutomationDataClass(1f, 1f);
                    if (AutomationType == 3) Automation[j] = new AutomationDataClass(0f, 0f);
                }
            }

        }

        public class TrickSystem
        {
            public short Type;
            public float Pos;
            public float Speed;

            /// <summary>
            /// Copies Type, Pos and Speed into a separate instance so the copies can be edited
            /// independently.
            /// </summary>
            public TrickSystem(TrickSystem o)
            {
                Type = o.Type;
                Pos = o.Pos;
                Speed = o.Speed;
            }

            /// <summary>
            /// Defaults to trick type 0 at position 0 with speed 4.
            /// </summary>
            public TrickSystem()
            {
                Pos = 0.0f;
                Speed = 4.0f;
                Type = 0;
            }
        }

        public struct TriggerFXData
        {
            public int Id { get; set; }
            public int Param { get; set; }
        }

        public class BlockData
        {
            public Guid? Pack { get; set; }

            public Guid? Loop { get; set; }

            public Guid? BetterLoop { get; set; }

            private int slice = -1;

            /// <summary>
            /// Starts at -1; IsDirty is set only when the value actually changes.
            /// </summary>
            public int Slice
            {
                get => slice;
                set
                {
                    if (slice != value)
                    {
                        slice = value;
                        IsDirty = true;
                    }
                }
            }

            public List<AutomationSystemHolderForNextGen> NGAutomations { get; set; }

            [JsonIgnore]
            public DateTime LastHashChange;

            /// <summary>
            /// Not saved, and true for every new or loaded block until other code clears it.
            /// </summary>
            [JsonIgnore] public bool IsDirty { get; set; } = true;

            private string previousHash;

            public SliceModel[] SliceModel { get; set; } = new SliceModel[4];

            /// <summary>
            /// Five slots, but the constructors fill only indices 0 to 3; the fifth stays null.
            /// </summary>
            public AutomationSystem[] AutomationSystem = new AutomationSystem[5];

            /// <summary>
            /// Deep-copies a block; a null source is replaced by a fresh empty block, so the copy
            /// is empty too. Loop, BetterLoop, Pack, Slice, the trigger lists and the four
            /// automation sets are copied into new objects, while NGAutomations ends up empty and
            /// the fifth automation slot is not copied. The copy is marked dirty.
            /// </summary>
            public BlockData(BlockData o)
            {
                if (o == null)
                {
                    o = new BlockData();
                }
                Loop = o.Loop;
                BetterLoop = o.BetterLoop;
                Pack = o.Pack;
                Slice = o.Slice;
                for (int i = 0; i < 4; i++)
                {
                    this.AutomationSystem[i] = new AutomationSystem(i);
                    SliceModel[i]=new SliceModel();
                    SliceModel[i].TriggerFx = new List<TriggerFXData>();

                    foreach (TriggerFXData data in o.SliceModel[i].TriggerFx)
                    {
                        SliceModel[i].TriggerFx.Add(new TriggerFXData()
                        {
                            Id=data.Id, Param = data.Param
                        });
                    }

                    for (int j = 0; j < 4; j++)
                    {
                        if (o.AutomationSystem[i].Automation[j] != null)
                            this.AutomationSystem[i].Automation[j].TrickSystem = new TrickSystem(o.AutomationSystem[i].Automation[j].TrickSystem);
                        this.AutomationSystem[i].Automation[j] = new AutomationDataClass();

                        // A piece missing in the source keeps the parameterless defaults (0.75,
                        // amplitude 1) rather than the type-based level set by
                        // AutomationSystem(i).
                        if (o.AutomationSystem[i].Automation[j] != null)
                        {
                            this.AutomationSystem[i].Automation[j].Start = (float)o.AutomationSystem[i].Automation[j].Start;
                            this.AutomationSystem[i].Automation[j].End = (float)o.AutomationSystem[i].Automation[j].End;
                            this.AutomationSystem[i].Automation[j].AmpStart = (float)o.AutomationSystem[i].Automation[j].AmpStart;
                            this.AutomationSystem[i].Automation[j].AmpEnd = (float)o.AutomationSystem[i].Automation[j].AmpEnd;
                            this.AutomationSystem[i].Automation[j].TrickSystem = new TrickSystem()
                            {
                                Speed = o.AutomationSystem[i].Automation[j].TrickSystem.Speed,
                                Pos = o.AutomationSystem[i].Automation[j].TrickSystem.Pos,
                                Type = o.AutomationSystem[i].Automation[j].TrickSystem.Type
                            };
                        }
                    }

                    // NGAutomations is not copied; it is a new empty list after every iteration.
                    NGAutomations = new List<AutomationSystemHolderForNextGen>();
                }

                IsDirty = true;
            }

            /// <summary>
            /// Starts empty: no pack or loop, slice -1, four default automation sets and empty
            /// trigger lists.
            /// </summary>
            public BlockData()
            {
                Pack = null;
                Loop = null;
                Slice = -1;
             
                AutomationSystem = new AutomationSystem[5];
                for (int i = 0; i < 4; i++)
                {
                    AutomationSystem[i] = new AutomationSystem(i);
                    SliceModel[i] = new SliceModel();
                    SliceModel[i].TriggerFx = new List<TriggerFXData>();
                }

                NGAutomations = new List<AutomationSystemHolderForNextGen>();
            }

            /// <summary>
            /// Resets pack, loop, slice, the four automation sets and the trigger lists;
            /// BetterLoop, NGAutomations and the fifth slot are left as they are.
            /// </summary>
            public void Clear()
            {
                Pack = null;
                Loop = null;
                Slice = -1;
               
                for (int i = 0; i < 4; i++)
                {
                    AutomationSystem[i] = new AutomationSystem(i);

                    SliceModel[i].TriggerFx = new List<TriggerFXData>();

                }
            }

            [JsonIgnore]
            public string Hash
            {
                // Serializes the whole block on every read; members marked JsonIgnore, such as
                // IsDirty, are excluded. LastHashChange is stamped only when a read sees text
                // different from the previous read, so it records when a change was first noticed,
                // not when it happened.
                get
                {
                    var hash = JsonConvert.SerializeObject(this);
                    if (hash != previousHash)
                    {
                        previousHash = hash;
                        LastHashChange = DateTime.Now;
                    }

                    return hash;
                }
            }

            public static string Compress(string str)
            {
                // Run-length encodes the text: each run of one character becomes the character
                // followed by the run length, so "aaab" becomes "a3b1". The '.' pattern does not
                // match newlines, so newline characters are copied unchanged.
                return Regex.Replace(str, @"(.)\1*", m => m.Groups[1].Value + m.Value.Length);
            }
        }


    }
}
