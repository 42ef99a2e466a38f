/*
 * Holds one song as a JSON-serialisable model and provides the static helpers that open, save,
 * move and copy song files. A song is a list of channels; each channel keeps its blocks in a
 * dictionary keyed by column and may hold automation lanes, one per effector parameter. Members
 * marked JsonIgnore are runtime caches that are rebuilt after loading rather than saved. LoadSong
 * deserialises a file, de-duplicates lanes, checks each channel's pack, installs the result as
 * game.MasterSong and then calls TotalProlanesRebuild so that every lane has drawable geometry.
 * The block helpers index rows through OrderedChannels, while SaveSong writes plain JSON that
 * LoadSong's first parse attempt reads directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using CSCore.DSP;
using selbevex.AudioEngine.Analysis;
using selbevex.AudioEngine.AudioCore;
using selbevex.AudioEngine.Effects;
using selbevex.AudioEngine.Effects.Effectors;
using selbevex.Helpers;
using selbevex.Screens;
using valleVio.DataModels;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using SongAnalyzer;

namespace selbevex
{
    public class SongData
    {
        [JsonIgnore]
        public List<DummyChannelHolder> LaneHolders;
        /// <summary>
        /// Backing field for PitchEngine; it stays null until it is assigned or first read.
        /// </summary>
        IPitchEngine pitchEngine;
        [JsonIgnore]
        public Action OnChange;

        /// <summary>
        /// Rebuilds the cached geometry of every automation lane for segments 0 to SongLength*4-1
        /// (four segments per block column). The step of 0.03125 gives 32 samples per segment. The
        /// cost grows with song length times lane count, because each segment is rebuilt separately
        /// for each lane.
        /// </summary>
        public void TotalProlanesRebuild()
        {
            for (int i = 0; i < SongLength * 4; i++)
            {
                // A channel whose AutomationLanes is null is skipped, because null > 0 evaluates
                // to false.
                foreach (Channel channel in Channels.Where(x => x.AutomationLanes?.Count > 0))
                {
                    foreach (Channel.AutomationLane lane in channel.AutomationLanes)
                    {
                        lane.BuildAutomationSystem(i, 0.03125f);
                    }
                }
            }
        }
        public bool UsingProAutomation { get; set; }
        /// <summary>
        /// Reading this property when no engine has been set asks PitchEngineManager for
        /// "FFTStretch" and keeps it, so the getter does not return null unless the manager does.
        /// </summary>
        [JsonIgnore] public IPitchEngine PitchEngine { get
            {
                if (pitchEngine == null)
                {
                    
                    pitchEngine = PitchEngineManager.Get("FFTStretch");
                }
                return pitchEngine;
            }set => pitchEngine = value; }
        /// <summary>
        /// This is the serialised form of the engine. The getter reports the runtime type name of
        /// the engine, creating the default engine if needed, while the setter resolves the name
        /// through PitchEngineManager. A saved song therefore gets its engine back only if the
        /// manager accepts that name.
        /// </summary>
        public string PitchEngineName
        {
            get => PitchEngine.GetType().Name;
            set => PitchEngine = PitchEngineManager.Get(value);
        }
        public Guid UID { get; set; }
        public string Folder { get; set; }
        public DateTime LastModified { get; set; }
        public string Name { get; set; }
        public string Blurb { get; set; }
        public string Author { get; set; }
        public float Freq { get; set; }
        public int TopY { get; set; }
        public int BotY { get; set; }
        /// <summary>
        /// Backing field for BPM; it is written only through the clamping setter.
        /// </summary>
        int bpm;

        public int BPM
        {
            get => bpm;
            set
            {
                // Clamps to the range 15–200; for example, assigning 250 stores 200 and assigning
                // 10 stores 15. JSON loading also goes through this setter, so loaded values are
                // clamped too.
                bpm = Math.Min(200,(Math.Max(15,value)));
            }
        }

        public bool FFT { get; set; }

        /// <summary>
        /// Song length in block columns; each column spans four automation segments.
        /// </summary>
        public int SongLength { get; set; }
        public bool TimeStretch { get; set; }
        /// <summary>
        /// Treats SongLength*4 as a beat count and divides it by BPM to get minutes. For example,
        /// 32 columns at 128 BPM gives 128/128 = 1 minute.
        /// </summary>
        public TimeSpan SongLengthTimeSpan => TimeSpan.FromMinutes(SongLength * 4f / BPM);
        public List<Channel> Channels { get; set; }
        /// <summary>
        /// Returns the OrderChannelsSetter list, which is a different list from Channels. Every row
        /// index y passed to the block helpers below refers to this list.
        /// </summary>
        [JsonIgnore]public List<Channel> OrderedChannels { get => OrderChannelsSetter; }
        public List<Channel> OrderChannelsSetter = new List<Channel>();
        string fileName;
        /// <summary>
        /// Setting the file name also updates the window title with the installed version. Any
        /// exception from the title update is swallowed, so the assignment itself never fails for
        /// that reason, for example when no game instance exists yet.
        /// </summary>
        public string FileName { get => fileName;
            set
            {
                fileName = value;
                try
                {
                    SelbevexCoreGame.GameShortCut.WindowTitle =
                        "selbevex 3.0 - " + SelbevexCoreGame.GameShortCut.UpdateChecker.ActuallyVersionInstalled + " - " +
                        value;
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Set by LoadSong to the path the song was read from.
        /// </summary>
        public string FileSystemPath { get; set; }
        public bool HasSyncToCloud { get; set; }

        public bool IsFolder { get; set; }

        public bool Normalize { get; set; } = false;

        /// <summary>
        /// Identifies a lane by effector name and parameter index. Each new instance gets a fresh
        /// Guid unless one is deserialised over it.
        /// </summary>
        public class NGAutomationLane
        {
            private string effectorName;

            public string EffectorName
            {
                get
                {
                    return effectorName;
                }
                set
                {
                    effectorName = value;
                }
            }
            public int EffectorParam { get; set; }
            public Guid Id { get; set; } = Guid.NewGuid();

        }
        /// <summary>
        /// Only EffectorName is serialised. Assigning it, including during JSON deserialisation,
        /// immediately resolves the live IEffector through EffectorManager, so Effector is
        /// populated after a load.
        /// </summary>
        public class SerializableEffectorShim
        {
            string effectorName;
            [JsonIgnore] public IEffector Effector { get; set; }
            public string EffectorName
            {
                get
                {
                    return effectorName;
                }
                set
                {
                    effectorName = value;
                    Effector = EffectorManager.GetEffector(value);
                }
            }
        }
        /// <summary>
        /// One row of the song. It holds the row's blocks, its mixer level, its effector chain and
        /// the automation lanes for that chain; the JsonIgnore members are playback and metering
        /// caches.
        /// </summary>
        public class Channel
        {
            /// <summary>
            /// Backing field for Id; an empty value is replaced with a new Guid on first read.
            /// </summary>
            Guid id;
            public bool IsMaster;
            public string ChannelFormat;
            public ObservableCollection<SerializableEffectorShim> Effectors { get; set; } = new ObservableCollection<SerializableEffectorShim>();
            
            public FilterDo RedFilter;
            public FilterDo BlueFilter;
            public string ReverbType { get; set; } = "Big Room";
            public int LeftEchoTicks { get; set; } = 3;
            public int RightEchoTicks { get; set; } = 3;
            public int Position = 0;
            string name;

            /// <summary>
            /// Updated by the Mixer setter every time a level is assigned, even if the value is
            /// unchanged.
            /// </summary>
            [JsonIgnore] public DateTime MixerLastChanged;
            float mixer = 0.75f;


            /// <summary>
            /// Keyed by block column; a missing key means the cell is empty.
            /// </summary>
            public Dictionary<int, BlockData> Blocks = new Dictionary<int, BlockData>();
            public bool IsMuted;
            public bool IsSolo;
            [JsonIgnore]public SoundEffectInstance CurrentlyPlaying;
            /// <summary>
            /// CSCore filters built for a 44100 Hz sample rate, with cutoffs of 1000 Hz (low-pass)
            /// and 4000 Hz (high-pass).
            /// </summary>
            [JsonIgnore] public LowpassFilter LowpassFilter = new LowpassFilter(44100, 1000);
            [JsonIgnore] public HighpassFilter HighpassFilter = new HighpassFilter(44100, 4000);
            [JsonIgnore] public Dictionary<string, short[]> Peaks = new Dictionary<string, short[]>();
            [JsonIgnore] public short[] EchoCacheLeft;
            [JsonIgnore] public short[] EchoCacheRight;
            [JsonIgnore] public StereoBuffer PreRenderBuffer = new StereoBuffer();

            public float LeftPeak = 0f;
            public float RightPeak = 0f;
            public float LeftPeakDecay = 0f;
            public float RightPeakDecay = 0f;

            public Channel()
            {
            }

            /// <summary>
            /// Makes sure each effector in the chain has lanes for its parameters. When an effector
            /// has fewer lanes than parameters, all of its existing lanes are removed, and their
            /// points are lost, before one fresh lane per parameter is created. For example, an
            /// effector with 3 parameters and 2 lanes ends up with 3 new lanes for parameters 0, 1
            /// and 2. An effector with as many lanes as parameters, or more, is left untouched.
            /// Duplicates are removed at the end.
            /// </summary>
            public void SyncEffectorLanes()
            {

                foreach (var effectorShim in Effectors)
                {
                    // Calls GetParams on each effector, so every shim needs a resolved Effector at
                    // this point.
                    var lanes = effectorShim.Effector.GetParams();
                    if (AutomationLanes == null)
                    {
                        AutomationLanes = new List<AutomationLane>();
                    }
                    // This query is deferred, so Count() and the enumeration below both re-scan
                    // the current list.
                    IEnumerable<AutomationLane> forThisEffector = AutomationLanes.Where(x => x.Effector == effectorShim.EffectorName);
                    if (forThisEffector.Count() < lanes.Length)
                    {//build new ones
                        // ToList takes a snapshot first; removing items from AutomationLanes while
                        // enumerating the deferred query over that same list would throw
                        // InvalidOperationException.
                        foreach (AutomationLane automationLane in forThisEffector.ToList()) AutomationLanes.Remove(automationLane);
                        int i = 0;
                        foreach (var effectParam in lanes)
                        {
                            AutomationLanes.Add(new AutomationLane()
                            {
                                Effector = effectorShim.EffectorName,
                                EffectorParam = i,
                                AutomationPoints = new List<AutomationLane.AutomationPoint>()
                                {
                                    new AutomationLane.AutomationPoint()
                                    {
                                        // Each new lane starts with one point at segment 0, whose
                                        // Lower is 0 and whose Upper is the parameter's default.
                                        // This means ValueAtSegment can always find a point at or
                                        // before any non-negative segment.
                                        Id = Guid.NewGuid(),
                                        Segment = 0,
                                        Lower = 0,
                                        Upper = effectParam.DefaultValue
                                    }
                                },
                                Color = effectParam.Color

                            });

                            i++;
                        }
                    }



                }
                // Runs after the sync so that any leftover duplicates, such as lanes from earlier
                // loads, are also collapsed.
                CleanDuplicateLanes();
            }

            /// <summary>
            /// Keeps at most one lane per effector name and parameter index; this method does
            /// nothing if there are no lanes. Among duplicates, the lane with the most points wins
            /// and the earliest lane wins ties. For example, three lanes for parameter 1 with 1, 4
            /// and 4 points leave the second lane. Lanes whose parameter index is at or beyond the
            /// effector's parameter count are not examined.
            /// </summary>
            public void CleanDuplicateLanes()
            {
                if (AutomationLanes == null || AutomationLanes.Count == 0)
                {
                    return;
                }

                // GroupBy buffers every lane when the enumeration starts, so removing lanes inside
                // the loop does not disturb the outer iteration.
                var grouping = AutomationLanes.GroupBy(p => p.Effector);
                foreach (var automationLanes in grouping)
                {
                    IEffector effector = EffectorManager.GetEffector(automationLanes.Key);
                    var @params = effector.GetParams();
                    for (int i = 0; i < @params.Length; i++)
                    {
                        // ToList snapshots the matching lanes so they can be removed from
                        // AutomationLanes safely in the loop below.
                        var lanesForParam = AutomationLanes.Where(p => p.Effector == automationLanes.Key && p.EffectorParam == i).ToList();
                        if (lanesForParam.Count > 1)
                        {

                            var keeper = lanesForParam[0];
                            for (int j = 1; j < lanesForParam.Count; j++)
                            {
                                // This is a lifted comparison on nullable counts: if either lane
                                // has null points, the result is false and the current keeper
                                // stays.
                                if (lanesForParam[j].AutomationPoints?.Count > keeper.AutomationPoints?.Count)
                                {
                                    keeper = lanesForParam[j];
                                }
                            }

                            foreach (var lane in lanesForParam.Where(p => p != keeper))
                            {
                                AutomationLanes.Remove(lane);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// An empty Id, as on a new channel or one deserialised without an id, is replaced by a
            /// fresh Guid on first read, and later reads return the same value.
            /// </summary>
            public Guid Id {
                get
                {
                    if (id == Guid.Empty)
                    {
                        id = Guid.NewGuid();
                    }

                    return id;
                }
                set => id = value;
            }

            public float Mixer { get => mixer; set
                {
                   
                    mixer = value;
                    MixerLastChanged = DateTime.Now;
                } }
            public Guid? SideChainSource { get; set; }
            /// <summary>
            /// A blank name is derived from the pack channel type whose name matches ChannelFormat
            /// ignoring case. If there is no format or no match, the type named "Master" is used;
            /// First throws if that type is missing. The derived name is cached, so later changes
            /// to ChannelFormat do not rename the channel.
            /// </summary>
            public string Name
            {
                get
                {
                    if (String.IsNullOrWhiteSpace(name))
                    {
                        var channelType = SelbevexCoreGame.GameShortCut.NGPackStorage.ChannelTypes.First(x => x.Name == "Master");
                        if (ChannelFormat != null)
                        {
                            channelType = SelbevexCoreGame.GameShortCut.NGPackStorage.ChannelTypes.FirstOrDefault(x => x.Name.ToLower() == ChannelFormat.ToLower()) ?? channelType;
                        }
                        name = channelType.PrettyNameName;
                    }
                    return name;
                }set => name = value;
            }

            /// <summary>
            /// Stays null until SyncEffectorLanes creates the list or JSON supplies one.
            /// </summary>
            public List<AutomationLane> AutomationLanes { get; set; }
            public string ActiveEffector { get; set; }
            public int ActiveLane { get; set; }

            /// <summary>
            /// Automation for one effector parameter. It is stored as points, each with a
            /// fractional Segment position and an Upper and a Lower value. Drawable geometry is
            /// cached per whole segment in AutomationSystems and VertexPoints.
            /// </summary>
            public class AutomationLane
            {
                public class AutomationPoint
                {
                    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                    Guid bec = new Guid();

                    public Guid Id { get
                        {
                            return bec;
                        }
                        set
                        {
                            bec = value;
                        }
                    }
                    public float Segment { get; set; }
                    public float Upper { get; set; }
                    public float Lower { get; set; }
                    /// <summary>
                    /// Index into ATSManager.Tricks. ValueAtSegment applies a trick only when this
                    /// is greater than 0, with TrickShift offsetting the phase and TrickSpeed
                    /// setting the period.
                    /// </summary>
                    public int Trick { get; set; }
                    public float TrickShift { get; set; }
                    public float TrickSpeed { get; set; }
                }
                /// <summary>
                /// Samples ValueAtSegment from seg up to, but not including, seg+1 at the given
                /// step. It stores x relative to the segment (0 to under 1), simplifies the curve
                /// and caches both a line list and a vertex array under key seg, replacing whatever
                /// was cached before. The default step of 1/32 is exact in binary, so it yields
                /// exactly 32 samples.
                /// </summary>
                public void BuildAutomationSystem(int seg, float resolution = 0.03125f)
                {
                    var vectors = new List<Vector2>();
                    for (float i = seg; i < seg+1; i += resolution)
                    {
                        vectors.Add(new Vector2(i - seg, ValueAtSegment(i)));
                    }
                    vectors.Simplify();
                    var alp = new ColouredLinePointList();
                    // The vertex array is sized after Simplify, so it matches the reduced point
                    // list.
                    var vertexes = new VertexPositionColor[vectors.Count];
                    int vI = 0;
                    foreach (var vector2 in vectors)
                    {
                        alp.Points.Add(new ColouredLinePointList.ColouredLinePoint(vector2, Color));
                        // The Y value is flipped (1 - value), so higher automation values are
                        // drawn nearer the top of the lane.
                        vertexes[vI] = new VertexPositionColor(new Vector3(vector2.X, (1 - vector2.Y), 0), Color);
                        vI++;
                    }

                    if (AutomationSystems.ContainsKey(seg))
                    {
                        // An existing system keeps its other state; only its line points are
                        // replaced.
                        AutomationSystems[seg].AutomationPoints = alp;
                    }
                    else
                    {
                        AutomationSystems.Add(seg, new AutomationSystem()
                        {
                            AutomationPoints = alp,
                        });
                    }

                    if (VertexPoints == null)
                    {
                        // VertexPoints has no initialiser, so a new lane gets its dictionary on
                        // the first build.
                        VertexPoints = new Dictionary<int, VertexPositionColor[]>();
                    }

                    if (VertexPoints.ContainsKey(seg))
                    {
                        VertexPoints[seg] = vertexes;
                    }
                    else VertexPoints.Add(seg, vertexes);


                }

                /// <summary>
                /// Sets the upper or lower value at a fractional segment and then rebuilds the
                /// affected geometry. The neighbours are looked up before any point is added: the
                /// nearest point strictly left of floor(segment) and the nearest point strictly
                /// right of ceil(segment). For example, with points at 1.0 and 6.5, SetPoint(3.25,
                /// 0.8) adds a point and rebuilds segments 1 to 7. Rebuilding runs only when a
                /// point lay left of floor(segment).
                /// </summary>
                public void SetPoint(float segment, float val, bool lower = false)
                {
                    var firstPointToLeft = PointToLeft((int)Math.Floor(segment));
                    var firstPointToRight = PointToRight((int)Math.Ceiling(segment));
                    // Only a point at exactly the same float position counts as existing; anything
                    // else adds a new point.
                    var existingPoint = AutomationPoints.OrderByDescending(x => x.Segment).FirstOrDefault(x => x.Segment == segment);
                    if (existingPoint != null)
                    {
                        if (lower)
                        {
                            existingPoint.Lower = val;
                        }
                        else
                        {
                            existingPoint.Upper = val;

                        }
                        // Keeps Lower no greater than Upper by pulling Lower down to Upper.
                        if (existingPoint.Lower > existingPoint.Upper)
                        {
                            existingPoint.Lower = existingPoint.Upper;
                        }
                    }
                    else
                    {

                        // A new point takes the value it does not set from the current
                        // interpolated curve, so the untouched side keeps its present shape.
                        var upperY = PointAtSegment(segment);
                        var lowerY = PointAtSegment(segment, true);
                        if (lower)
                        {
                            lowerY = val;
                        }
                        else
                        {
                            upperY = val;
                        }

                        if (lowerY > upperY)
                        {
                            lowerY = upperY;
                        }

                        AutomationPoints.Add(new AutomationPoint()
                        {
                            Id = Guid.NewGuid(),
                            Upper = upperY,
                            Lower = lowerY,
                            Segment = segment
                        });
                    }

                    // If there is no right neighbour, the rebuild ends at the ceiling of the
                    // edited segment.
                    int rightBuildTarget = (int)Math.Ceiling(segment);
                    if (firstPointToRight != null)
                    {
                        rightBuildTarget = (int)Math.Ceiling(firstPointToRight.Segment);
                    }
                    if (firstPointToLeft != null)
                    {
                        for (int i = (int)Math.Floor(firstPointToLeft.Segment); i <= rightBuildTarget; i++)
                        {
                            BuildAutomationSystem(i);
                        }
                    }
                }

                public string Effector { get; set; }
                public int EffectorParam { get; set; }
                public Dictionary<int, VertexPositionColor[]> VertexPoints { get; set; }
               public  Dictionary<int, AutomationSystem> AutomationSystems = new Dictionary<int, AutomationSystem>();
                public List<AutomationPoint> AutomationPoints { get; set; } = new List<AutomationPoint>();
                public Color Color { get; set; }
              
                public bool IsVisible { get; set; }
                /// <summary>
                /// Finds the nearest point strictly before the given whole segment, or null if
                /// there is none. Callers pass truncated or floored values, so the fractional part
                /// of a position is dropped before the search.
                /// </summary>
                public AutomationPoint PointToLeft(int segment)
                {
                    return AutomationPoints.OrderByDescending(x => x.Segment).FirstOrDefault(x => x.Segment < segment);
                }
                public AutomationPoint PointToRight(int segment)
                {
                    return AutomationPoints.OrderBy(x => x.Segment).FirstOrDefault(x => x.Segment > segment);
                }
                /// <summary>
                /// These inclusive variants also accept a point sitting exactly on the segment.
                /// </summary>
                public AutomationPoint PointToLeftOrHere(int segment)
                {
                    return AutomationPoints.OrderByDescending(x => x.Segment).FirstOrDefault(x => x.Segment <= segment);
                }
                public AutomationPoint PointToRightOrHere(int segment)
                {
                    return AutomationPoints.OrderBy(x => x.Segment).FirstOrDefault(x => x.Segment >= segment);
                }
                /// <summary>
                /// Interpolates linearly between the nearest points strictly left and strictly
                /// right of the truncated segment; a point exactly on that whole segment is
                /// ignored. For example, with a left point at 2 (Upper 0.2) and a right point at 6
                /// (Upper 0.6), segment 3.0 gives trans 1/4 = 0.25 and a value of 0.3. The lane
                /// needs at least one point. With only one side present, both ends use that point,
                /// so its value is returned.
                /// </summary>
                public float PointAtSegment(float segment, bool lower = false)
                {
                    var leftPoint = PointToLeft((int)segment);
                    var rightPoint = PointToRight((int)segment);
                    if (leftPoint == null) leftPoint = rightPoint;
                    if (rightPoint == null) rightPoint = leftPoint;

                    float dif = rightPoint.Segment - leftPoint.Segment;
                    float time = segment - leftPoint.Segment;
                    // When both sides are the same point, time becomes 0 and the resulting 0/0 NaN
                    // is turned into 0 below.
                    if (leftPoint.Id == rightPoint.Id) time = 0;

                    var trans = time / dif;
                    if (float.IsNaN(trans))
                    {
                        trans = 0;
                    }

                    if (!lower)
                        return MathHelper.Lerp(leftPoint.Upper, rightPoint.Upper, trans);
                    return MathHelper.Lerp(leftPoint.Lower, rightPoint.Lower, trans);

                }
               
                /// <summary>
                /// Returns the lane value at an exact fractional segment, interpolating between the
                /// inclusive neighbours. First throws if no point lies at or before segment, which
                /// is why new lanes start with a point at 0. A segment that lands exactly on a
                /// point returns that point's Upper value.
                /// </summary>
                public float ValueAtSegment(float segment)
                {

                    var leftPoint = AutomationPoints.OrderByDescending(x => x.Segment).First(x => x.Segment <= segment);
                    var rightPoint = AutomationPoints.OrderBy(x => x.Segment).FirstOrDefault(x => x.Segment >= segment);
                    if (rightPoint == null) rightPoint = leftPoint;

                    float dif = rightPoint.Segment - leftPoint.Segment;
                    float time = segment - leftPoint.Segment;
                    if (leftPoint.Id == rightPoint.Id) time = 0;

                    var trans = time / dif;
                    if (float.IsNaN(trans))
                    {
                        trans = 0;
                    }

                    float upLerped = MathHelper.Lerp(leftPoint.Upper, rightPoint.Upper, trans);
                    float downLerped = MathHelper.Lerp(leftPoint.Lower, rightPoint.Lower, trans);
                    float retVal = upLerped;

                    // A trick on the left point replaces the plain Upper interpolation with a
                    // periodic shape. The period is TrickSpeed/4 segments, and the phase is
                    // ((segment + TrickShift) mod period) / period. For example, TrickSpeed 2 and
                    // segment 3.3 give a period of 0.5, a remainder of 0.3 and a phase of 0.6. The
                    // shaped output is scaled by the Upper–Lower span and offset by Lower, so an
                    // output of 0 gives Lower and 1 gives Upper. First throws if no trick has that
                    // index.
                    if (leftPoint.Trick > 0)
                    {
                        AutomationTrickSystem selectedTrick = ATSManager.Tricks.First(x => x.Index == leftPoint.Trick);
                        float speedFourth = (float)(leftPoint.TrickSpeed / 4f);
                        float sqr = (float)((segment + leftPoint.TrickShift) % speedFourth);
                        float normalizedSegment = (float)(sqr / (speedFourth));
                        var ampMod = upLerped - downLerped;
                        var proced = selectedTrick.NormalizedProcess(normalizedSegment);
                        retVal = proced * ampMod + downLerped;
                    }


                    return retVal;

                }
            }
        }
        #region SongLogic

        /// <summary>
        /// Settings for one quarter of a block in the block-based automation: start and end levels,
        /// amplitude start and end, and a trick. The parameterless constructor uses 0.75 levels and
        /// amplitudes of 1; the two-argument constructor leaves AmpStart and AmpEnd at 0.
        /// </summary>
        public class AutomationDataClass
        {
            public float Start { get; set; }
            public float End { get; set; }
            public float AmpStart { get; set; }
            public float AmpEnd { get; set; }
            public TrickSystem TrickSystem { get; set; } = new TrickSystem();

            public AutomationDataClass()
            {
                Start = .75f;
                End = .75f;
                AmpStart = 1f;
                AmpEnd = 1f;
            }
            public AutomationDataClass(float start, float end)
            {
                Start = start;
                End = end;
            }
        }
        /// <summary>
        /// Pairs a lane Guid with an automation system; BlockData creates these lists empty.
        /// </summary>
        public class AutomationSystemHolderForNextGen
        {
            public Guid LaneId { get; set; }
            public AutomationSystem AutomationSystem { get; set; } = new AutomationSystem();
        }

        /// <summary>
        /// This type is used two ways. AutomationLane caches one per segment with only
        /// AutomationPoints filled. BlockData holds four of them whose Automation entries describe
        /// the block's quarters. Only the Automation array is serialised; the drawable data is
        /// rebuilt at runtime.
        /// </summary>
        public class AutomationSystem
        {

            private bool vertexValid;

            [JsonIgnore]
            public ColouredLinePointList AutomationPoints { get; set; }

            [JsonIgnore]
            public Vector2[] AutomationPointData { get; set; }

            [JsonIgnore]
            public bool VertexValid
            {
                get { return vertexValid; }
                set
                {
                    vertexValid = value;
                }
            }


            /// <summary>
            /// One entry per quarter of a block; the parameterless constructor leaves all four
            /// null.
            /// </summary>
            public AutomationDataClass[] Automation = new AutomationDataClass[4];

            public AutomationSystem()
            {

            }

            /// <summary>
            /// The type picks the starting level for all four quarters: 0 gives 0.75, 1 and 2 give
            /// 1, and 3 gives 0. Any other value leaves the entries null. BlockData passes its slot
            /// index 0–3 here, so each slot gets its own default.
            /// </summary>
            public AutomationSystem(int AutomationType)
            {
                VertexValid = false;
                for (int i = 0; i < 4; i++)
                {
                    if (AutomationType == 0) Automation[i] = new AutomationDataClass(.75f, .75f);
                    if (AutomationType == 1) Automation[i] = new AutomationDataClass(1, 1);
                    if (AutomationType == 2) Automation[i] = new AutomationDataClass(1, 1);

                    if (AutomationType == 3) Automation[i] = new AutomationDataClass(0, 0);
                }
            }
        }

        /// <summary>
        /// Trick settings for one quarter. The copy constructor copies all three fields; a new
        /// instance starts with Type 0, Pos 0 and Speed 4.
        /// </summary>
        public class TrickSystem
        {
            public short Type;
            public float Pos;
            public float Speed;

            public TrickSystem(TrickSystem o)
            {
                Type = o.Type;
                Pos = o.Pos;
                Speed = o.Speed;
            }
            public TrickSystem()
            {
                Pos = 0;
                Speed = 4;
                Type = 0;
            }
        }
        #endregion

        public struct TriggerFXData
        {
            public int Id { get; set; }
            public int Param { get; set; }
        }
        public class SliceModel
        {
            public List<TriggerFXData> TriggerFx { get; set; } = new List<TriggerFXData>();

        }

        /// <summary>
        /// The content of one cell in a channel row: which pack and loop it uses, a slice index,
        /// four slice models with trigger effects and the block-based automation. IsDirty is raised
        /// whenever the slice changes or the block is replaced through SafeSetBlock.
        /// </summary>
        public class BlockData
        {
            [JsonIgnore] public DateTime LastHashChange;
            public Guid? Pack { get; set; }
            public Guid? Loop { get; set; }
            public Guid? BetterLoop { get; set; }
            /// <summary>
            /// -1 is the empty value that the constructors and Clear reset to.
            /// </summary>
            int slice = -1;
            [JsonIgnore] public bool IsDirty { get; set; } = true;
            /// <summary>
            /// The setter marks the block dirty only when the value actually changes.
            /// </summary>
            public int Slice {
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

            public SliceModel[] SliceModel { get; set; } = new SliceModel[4];
            /// <summary>
            /// Five slots are allocated, but the constructors fill only slots 0–3, so slot 4 stays
            /// null.
            /// </summary>
            public AutomationSystem[] AutomationSystem = new AutomationSystem[5];

            public List<AutomationSystemHolderForNextGen> NGAutomations { get; set; }

            /// <summary>
            /// Deep copy constructor; a null source produces an empty block. Ids and slice are
            /// copied, trigger effects and automation values are copied into new objects, and
            /// NGAutomations starts as an empty list rather than a copy of the source's.
            /// </summary>
            public BlockData(BlockData o)
            {
                if (o == null) o = new BlockData();


                Loop = o.Loop;
                BetterLoop = o.BetterLoop;
                Pack = o.Pack;
                Slice = o.Slice;

                for (int j = 0; j < 4; j++)
                {
                    AutomationSystem[j] = new AutomationSystem(j);
                    SliceModel[j] = new SliceModel();
                    SliceModel[j].TriggerFx = new List<TriggerFXData>();
                    foreach (var triggerFx in o.SliceModel[j].TriggerFx)
                    {
                        SliceModel[j].TriggerFx.Add(new TriggerFXData() { Id = triggerFx.Id, Param = triggerFx.Param });
                    }


                    for (int i = 0; i < 4; i++)
                    {
                        if (o.AutomationSystem[j].Automation[i] != null) AutomationSystem[j].Automation[i].TrickSystem = new TrickSystem(o.AutomationSystem[j].Automation[i].TrickSystem);

                        // Each quarter is replaced with a default entry (0.75 levels, amplitude
                        // 1), which is then overwritten from the source when the source entry
                        // exists. Null source entries therefore become defaults.
                        AutomationSystem[j].Automation[i] = new AutomationDataClass();
                        if (o.AutomationSystem[j].Automation[i] != null)
                        {
                            AutomationSystem[j].Automation[i].Start = o.AutomationSystem[j].Automation[i].Start;
                            AutomationSystem[j].Automation[i].End = o.AutomationSystem[j].Automation[i].End;
                            AutomationSystem[j].Automation[i].AmpStart = o.AutomationSystem[j].Automation[i].AmpStart;
                            AutomationSystem[j].Automation[i].AmpEnd = o.AutomationSystem[j].Automation[i].AmpEnd;

                            AutomationSystem[j].Automation[i].TrickSystem = new TrickSystem()
                            {
                                Speed = o.AutomationSystem[j].Automation[i].TrickSystem.Speed,
                                Pos = o.AutomationSystem[j].Automation[i].TrickSystem.Pos,
                                Type = o.AutomationSystem[j].Automation[i].TrickSystem.Type
                            };
                        }
                    }
                    NGAutomations = new List<AutomationSystemHolderForNextGen>();
                }
                IsDirty = true;

            }
            /// <summary>
            /// Creates an empty block: no pack or loop, slice -1, default automation in slots 0–3
            /// and empty trigger lists.
            /// </summary>
            public BlockData()
            {
                Pack = null;
                Loop = null;
                Slice = -1;
                AutomationSystem = new AutomationSystem[5];
                for (int j = 0; j < 4; j++)
                {
                    AutomationSystem[j] = new AutomationSystem(j);
                    SliceModel[j] = new SliceModel();
                    SliceModel[j].TriggerFx = new List<TriggerFXData>();

                }
                NGAutomations = new List<AutomationSystemHolderForNextGen>();
            }


            /// <summary>
            /// Resets the pack, loop, slice, automation and trigger lists. It keeps the SliceModel
            /// objects themselves, BetterLoop and NGAutomations.
            /// </summary>
            public void Clear()
            {

                Pack = null;
                Loop = null;
                Slice = -1;


                for (int j = 0; j < 4; j++)
                {
                    AutomationSystem[j] = new AutomationSystem(j);
                    SliceModel[j].TriggerFx = new List<TriggerFXData>();
                }

            }

            /// <summary>
            /// Run-length encodes a string: each run of a repeated character becomes that character
            /// followed by the run length, so "aaab" becomes "a3b1". In .NET the regex dot does not
            /// match '\n', so newline characters are copied through unchanged.
            /// </summary>
            public static string Compress(string str)
            {
                string value = Regex.Replace(str, @"(.)\1*", m => m.Groups[1].Value + m.Value.Length);
                return value;
            }

            private string previousHash;
            /// <summary>
            /// The "hash" is the block's full JSON text, serialised again on every read, so reading
            /// it is not cheap. When the text differs from the previous read, LastHashChange is
            /// stamped, which lets callers tell when the block last changed. Members marked
            /// JsonIgnore, such as IsDirty and LastHashChange, and the private previousHash are not
            /// part of the text.
            /// </summary>
            [JsonIgnore]
            public string Hash
            {
                get
                {
                    var current = JsonConvert.SerializeObject(this);
                    if (current != previousHash)
                    {
                        previousHash = current;
                        LastHashChange = DateTime.Now;
                    }
                    return current;
                }
            }
        }

        /// <summary>
        /// Sets up a new song: a single master channel at Position -1 with the fixed VizGuid id,
        /// BPM 98 and the name "Untitled". The author is the signed-in account name, or "Unknown
        /// Artist" otherwise. SaveSong treats "Untitled" and "Unknown Artist" as unset and replaces
        /// them. The argument is not read.
        /// </summary>
        public SongData(bool fresh)
        {
            Channels = new List<Channel>()
            {
                new Channel()
                {
                    IsMaster = true,
                    Position = -1,
                    Blocks = new Dictionary<int, BlockData>(),
                    ChannelFormat = "master",
                    Id = Solids.VizGuid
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
            LastModified = DateTime.Now;
            FFT = false;
            TimeStretch = false;
        }

        /// <summary>
        /// Newtonsoft.Json uses this constructor when loading, so every member stays at its
        /// initialiser until the JSON fills it.
        /// </summary>
        public SongData()
        {

        }

        /// <summary>
        /// Shows a file picker limited to .eee files and loads the chosen file; cancelling does
        /// nothing.
        /// </summary>
        public static void OpenSong(SelbevexCoreGame game)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Locate an selbevex song to open";
            openFileDialog.Filter = "EEE files (*.eee)|*.eee";
            openFileDialog.FilterIndex = 0;
            openFileDialog.RestoreDirectory = true;
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                LoadSong(openFileDialog.FileName, game);
            }
        }

        /// <summary>
        /// Loads a song file and makes it the game's current song. The text is first parsed as
        /// JSON; if that throws, it is treated as compressed, unzipped and parsed again. Any error
        /// along the way, including in that second attempt, ends up in the outer catch and is shown
        /// as an alert. When a channel needs a product the user lacks, the missing-product screen
        /// is shown and the song is not installed.
        /// </summary>
        public static void LoadSong(string ofdFileName, SelbevexCoreGame game)
        {
            try
            {
                string content = File.ReadAllText(ofdFileName);
                SongData song = null;
                try
                {
                    song = JsonConvert.DeserializeObject<SongData>(content);
                }
                catch
                {
                    content = Funzip.UnZip(content);
                    song = JsonConvert.DeserializeObject<SongData>(content);
                }
                song.FileSystemPath = ofdFileName;
                foreach (Channel channel in song.Channels)
                {
                    // Duplicates are collapsed before any geometry is built, so each parameter is
                    // drawn from a single lane.
                    channel.CleanDuplicateLanes();
                    Debug.WriteLine(channel.ChannelFormat);
                    if (channel.ChannelFormat != null && channel.ChannelFormat.ToLower() != "master")
                    {
                        // Unlike Channel.Name, this lookup matches the format name exactly,
                        // including case.
                        var channelType = game.NGPackStorage.ChannelTypes.FirstOrDefault(x => x.Name == channel.ChannelFormat);
                        if (channelType == null)
                        {
                            List<NGProduct> products = game.ValleVio.GetProducts();
                            // The product code is the part before the first underscore, with "he"
                            // and "20" mapped to their four-letter forms; for example, "he_bass"
                            // becomes "emhe". The product match ignores case. An unknown code is
                            // only logged, and loading continues.
                            string fourLetterCode = channel.ChannelFormat.Split('_').First();
                            if (fourLetterCode == "he") fourLetterCode = "emhe";
                            if (fourLetterCode == "20") fourLetterCode = "em20";
                            NGProduct product = products.FirstOrDefault(x => x.FourLetterCode.ToLower() == fourLetterCode.ToLower());
                            Debug.WriteLine(product);
                            if (product != null)
                            {
                                game.ShowMissingProductUi(product);
                                return;
                            }
                            Debug.WriteLine("I dont know what " + fourLetterCode + " is");
                        }
                    }
                    else
                    {
                        // Master channels, and channels with no format, are always given the fixed
                        // VizGuid id, whatever id the file stored.
                        channel.Id = Solids.VizGuid;
                    }
                }
                game.MasterSong = song;
                // The song is installed before its lanes are rebuilt; loop preloading then runs on
                // a long-running background task if the setting is on.
                game.MasterSong.TotalProlanesRebuild();
                if (game.Settings.PreloadLoops)
                {
                    Task.Factory.StartNew(() => game.NGPackStorage.LoadUnloadedLoops(game), TaskCreationOptions.LongRunning);
                }
            }
            catch (Exception ex)
            {
                game.EZSetAlert("Failed to load song", ex.Message, AlertTypes.exclamation);
            }
        }

        /// <summary>
        /// Reads a song without touching the game state. Only files ending in .eez are unzipped; if
        /// unzipping fails, the error is logged and the raw text is parsed anyway. Parse errors are
        /// thrown to the caller.
        /// </summary>
        public static SongData GetSong(string filename)
        {
            string content = File.ReadAllText(filename);
            if (filename.EndsWith(".eez"))
            {
                try
                {
                    content = Funzip.UnZip(content);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
            }
            return JsonConvert.DeserializeObject<SongData>(content);
        }

        public static void SaveSongAs(SongData song)
        {
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = "Pick Name for song to be saved as";
            saveFileDialog.Filter = "EEE files (*.eee)|*.eee";
            saveFileDialog.FilterIndex = 0;
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.FileName = "untitled.eee";
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                string chosenFileName = saveFileDialog.FileName;
                SaveSong(chosenFileName, song);
            }
        }

        /// <summary>
        /// Fills in defaults, writes the song as plain uncompressed JSON, then uploads it if the
        /// user is signed in and remembers the path if that setting is on. A blank or "untitled"
        /// name becomes the file name without its last four characters; for example,
        /// "C:\songs\beat.eee" gives "beat". A blank or "unknown artist" author is replaced only
        /// when the user is signed in.
        /// </summary>
        public static void SaveSong(string fileName, SongData song)
        {
            if (String.IsNullOrWhiteSpace(song.Name) || song.Name.ToLower() == "untitled")
            {
                song.Name = fileName.Replace('\\', '/').Split('/').Last();
                song.Name = song.Name.Substring(0, song.Name.Length - 4);
            }
            if (String.IsNullOrWhiteSpace(song.Author) || song.Author.ToLower() == "unknown artist")
            {
                if (SelbevexCoreGame.GameShortCut.ValleVio.Authenticated)
                {
                    song.Author = SelbevexCoreGame.GameShortCut.ValleVio.UserName;
                }
            }
            // Assigning FileName also updates the window title.
            song.FileName = fileName;
            song.LastModified = DateTime.Now;
            string json = JsonConvert.SerializeObject(song);
            File.WriteAllText(fileName, json);
            if (SelbevexCoreGame.GameShortCut.ValleVio.Authenticated)
            {
                SelbevexCoreGame.GameShortCut.ValleVio.UploadSong(fileName, SelbevexCoreGame.GameShortCut.ValleVio.AccessToken);
            }
            if (SelbevexCoreGame.GameShortCut.UserSettings.RememberSong)
            {
                SelbevexCoreGame.GameShortCut.UserSettings.RememberFileName = fileName;
                SelbevexCoreGame.GameShortCut.DoSaveSettings();
            }
            // Runs last, after the file is written and the settings are saved.
            ScreenManager.RemoveAllMenus();
        }

        #region Easy SongData Timeing Methods

        /// <summary>
        /// Returns the block at column x of ordered row y, or null when the cell is empty. A y past
        /// the end of OrderedChannels throws.
        /// </summary>
        public BlockData SafeGetBlock(int x, int y)
        {

            if (OrderedChannels.Count - 1 < y) throw new Exception("You dont have that many channels");
            OrderedChannels[y].Blocks.TryGetValue(x, out BlockData val);
            return val;
        }

        /// <summary>
        /// Moves a block to another cell, discarding any block already at the destination. Nothing
        /// happens when the source cell is empty or is the same as the destination. The destination
        /// receives a deep copy made by the copy constructor, so the copy's NGAutomations starts
        /// empty, and references held to the old block no longer point into the song.
        /// </summary>
        public void MoveBlock(int x, int y, int dx, int dy)
        {

            if (!OrderedChannels[y].Blocks.ContainsKey(x) || (x == dx && y == dy)) return;
            if (OrderedChannels[dy].Blocks.ContainsKey(dx))
            {
                OrderedChannels[dy].Blocks.Remove(dx);
            }
            if (!OrderedChannels[y].Blocks.ContainsKey(x))
            {
                return;
            }
            BlockData copy = OrderedChannels[y].Blocks[x];
            BlockData copss = new BlockData(copy);
            OrderedChannels[dy].Blocks.Add(dx, copss);
            OrderedChannels[y].Blocks.Remove(x);
            Debug.WriteLine($@"moved {x},{y} to {dx},{dy}");

        }

        /// <summary>
        /// Converts a quarter-resolution x to a block column with floor(x/4); for example, 13 maps
        /// to column 3. Unlike SafeGetBlock, it creates an empty block when the cell is missing or
        /// null, so it never returns null.
        /// </summary>
        public BlockData SafeGetBlockVirtualizedX(int virtualizedX, int y)
        {
            int x = (int)Math.Floor((float)virtualizedX / 4);

            if (OrderedChannels.Count - 1 < y) throw new Exception("You dont have that many channels");
            if (!OrderedChannels[y].Blocks.ContainsKey(x))
            {
                OrderedChannels[y].Blocks.Add(x, new BlockData());
            }
            if (OrderedChannels[y].Blocks[x] == null)
            {
                OrderedChannels[y].Blocks[x] = new BlockData();
            }

            return OrderedChannels[y].Blocks[x];
        }

        /// <summary>
        /// Looks up a block directly in the given channel and returns null when the cell is empty.
        /// </summary>
        public BlockData SafeGetBlock(int x, Channel y)
        {
            if (!y.Blocks.TryGetValue(x, out BlockData val))
            {
                return null;
            }
            else
            {
                return val;
            }
        }

        /// <summary>
        /// Stores a deep copy of data at column x of ordered row y, where a null data produces an
        /// empty block. The caller's own object is also marked dirty. Unless dontUndo is set, an
        /// undo snapshot is taken on the sequencer screen afterwards. The bounds check uses
        /// Channels.Count, while the row is taken from OrderedChannels.
        /// </summary>
        public void SafeSetBlock(int x, int y, BlockData data, bool dontUndo = false)
        {
            if (Channels.Count - 1 < y) return;
            if (data != null)
            {
                data.IsDirty = true;
            }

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
                {
                    ((SequencerScreen)ScreenManager.GetScreenOfType<SequencerScreen>()).StoreUndo(SelbevexCoreGame.GameShortCut);
                }
            }
        }

        /// <summary>
        /// Sets SongLength to the end computed by GetSongEnd.
        /// </summary>
        public void DoSongEnd()
        {
            SongLength = GetSongEnd();
        }

        /// <summary>
        /// Returns one past the highest column that holds a block with a loop, checked across every
        /// channel, or 0 if there is none. For example, blocks at columns 0, 3 and 7 where only
        /// column 3 has a loop give 4. Blocks with only a pack or a slice do not extend the song.
        /// </summary>
        public int GetSongEnd()
        {
            TrimSong();
            int end = 0;
            foreach (Channel curChan in Channels.ToList())
            {
                if (curChan.Blocks.Any())
                {
                    ///If there is any elements in channel
                    Dictionary<int, BlockData> onlyLoops = curChan.Blocks.Where(p => p.Value != null && p.Value.Loop != null).ToDictionary(x => x.Key, x => x.Value);
                    if (onlyLoops.Any())
                    {
                        ///if there is any element with a loop
                        if (end < onlyLoops.Keys.Max() + 1)
                        {
                            end = onlyLoops.Keys.Max() + 1;
                        }
                    }
                }
            }
            return end;
        }

        public void TrimSong()
        {
        }
        #endregion

        #region Automation and Conversion Tools
        /// <summary>
        /// Divides t2 by a fixed 98 (not the song's BPM), takes the natural log, divides by the
        /// constant and rounds the result to two decimal places. For example, t2 = 98 gives a ratio
        /// of 1, a log of 0 and a result of 0.
        /// </summary>
        public double calculateSemiTone(float t2)
        {
            float bpm = 98;
            double aa = t2 / bpm;
            double logarithm = Math.Log(aa);
            double pitchClass = logarithm / 0.0577622689306736;
            double centValue = pitchClass * 100;
            double cvr = Math.Round(centValue);
            double cva = cvr / 100;
            return cva;
        }

        /// <summary>
        /// The value returned is calculateSemiTone(thisBPM) converted to float.
        /// </summary>
        private float getFreq(float thisBPM)
        {

            float semi = 98 / thisBPM;
            float newFreq = semi * 2446;
            double convert = calculateSemiTone(thisBPM);

            float actual = Convert.ToSingle(convert);
            return actual;
        }

        /// <summary>
        /// Builds a 512-point curve for one block automation slot: 4 quarters of 128 samples each.
        /// Each sample adds the quarter's trick shape to a baseline lerped from Start to End,
        /// scales the shape by an amplitude lerped from AmpStart to AmpEnd and clamps the result to
        /// 0–1. dataSet must be one of the filled slots, 0–3. The simplified line list is stored on
        /// the block, and the raw points are returned.
        /// </summary>
        public Vector2[] CalculateVertex(BlockData block, int dataSet)
        {
            Vector2[] V = new Vector2[512];


            for (int i = 0; i < 512; i++)
            {
                V[i] = new Vector2(i, 24);
            }

            int cnt = 0;
            for (int j = 0; j < 4; j++)
            {

                // A zero trick speed is replaced with 1, and this change is written back into the
                // block itself.
                if (block.AutomationSystem[dataSet].Automation[j].TrickSystem.Speed == 0) block.AutomationSystem[dataSet].Automation[j].TrickSystem.Speed = 1;
                float spd = block.AutomationSystem[dataSet].Automation[j].TrickSystem.Speed;
                float pps = block.AutomationSystem[dataSet].Automation[j].TrickSystem.Pos;
                var trickType = block.AutomationSystem[dataSet].Automation[j].TrickSystem.Type;
                float startY = block.AutomationSystem[dataSet].Automation[j].Start;
                float endY = block.AutomationSystem[dataSet].Automation[j].End;
                float ampStart = block.AutomationSystem[dataSet].Automation[j].AmpStart;
                float ampEnd = block.AutomationSystem[dataSet].Automation[j].AmpEnd;
                AutomationTrickSystem selectedTrick = ATSManager.Tricks.First(x => x.Index == trickType);

                for (float p = 0; p < 128; p++)
                {
                    // The trick phase steps by Speed per sample from Pos and wraps at 512. For
                    // example, Pos 0 and Speed 4 give position 128 at sample 32, which is a
                    // normalised value of 0.25.
                    float pos = (pps + (p * spd)) % 512;
                    float x = cnt;
                    if (x > 511) x = 511;
                    float normalizedSegment = pos / 512;
                    float ampMod = p / 128f;
                    float ampLerp = MathHelper.Lerp(ampStart, ampEnd, ampMod);
                    var startEnd = MathHelper.Lerp(startY, endY, ampMod);



                    var vol = startEnd + selectedTrick.Process((float)normalizedSegment) * ampLerp;
                    if (vol > 1) vol = 1;
                    if (vol < 0) vol = 0;
                    V[cnt] = new Vector2(x, vol);
                    cnt++;

                }
            }

            ColouredLinePointList alp = new ColouredLinePointList();
            for (int i = 0; i < 512; i++)
            {
                // Y is flipped and scaled to a 512-high space before simplifying, and
                // MoveToFractional then rescales the points by 512 in each direction.
                alp.Points.Add(new ColouredLinePointList.ColouredLinePoint(new Vector2(i, (1 - V[i].Y) * 512), Color.White));
            }
            alp.Simplify();
            alp.MoveToFractional(512, 512);
            block.AutomationSystem[dataSet].AutomationPoints = alp;
            return V;
        }
        #endregion

        /// <summary>
        /// Loads the song, updates its folder and timestamp, deletes the original file and then
        /// saves through the library. The UID is kept, so the moved song keeps its identity.
        /// </summary>
        public static void MoveSong(string path, string newPath)
        {


            var s = GetSong(path);
            s.LastModified = DateTime.Now;
            s.Folder = newPath;
            File.Delete(path);
            SelbevexCoreGame.GameShortCut.Library.SaveLocal(s, true);

        }

        /// <summary>
        /// Saves a copy into the new folder under a fresh UID so that it counts as a separate song;
        /// the original file is left in place.
        /// </summary>
        public static void CopySong(string path, string newPath)
        {

            var s = GetSong(path);
            s.UID = Guid.NewGuid();
            s.LastModified = DateTime.Now;
            s.Folder = newPath;
            SelbevexCoreGame.GameShortCut.Library.SaveLocal(s, true);

        }
    }
}
