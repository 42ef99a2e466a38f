/*
 * Runs a Discord bot inside the game. The constructor starts MainAsync in the background, which
 * waits until SelbevexCoreGame.GameShortCut refers to this instance. It then connects with the
 * token and endpoints from the game settings and sends every incoming message to MessageReceived.
 * There the first word picks a command: report who is playing, link a Discord account through the
 * code in RegKey while RegisterMode is on, or, for the linked user only, post the current song's
 * title and length, upload it as a project, MP3 or OGG file, or report an error. DoError uploads
 * the current error text and song project to a fixed channel.
 */
using Discord;
using Discord.WebSocket;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace selbevex
{
    public class DiscordManager
    {
        private DiscordSocketClient _client;

        /// <summary>
        /// Code expected after !register; it is compared case-insensitively with the message's last
        /// word and set to null once matched, so one code links one account.
        /// </summary>
        public string RegKey { get; internal set; }
        public string CrashSong { get; internal set; }

        /// <summary>
        /// !register is only acted on while this is true; a successful link turns it off.
        /// </summary>
        public Boolean RegisterMode = false;

        /// <summary>
        /// Read when MainAsync logs in, after the game has adopted this instance.
        /// </summary>
        private String discordToken => SelbevexCoreGame.GameShortCut.Settings.DiscordBotToken;

        private String url = "https://discordapp.com/api/webhooks/WEBHOOK_ID/WEBHOOK_TOKEN";

        public DiscordManager()
        {
            // Keeps the constructor from blocking; the started task never finishes because
            // MainAsync ends in an endless delay.
            Task.Factory.StartNew(async () => await MainAsync(), TaskCreationOptions.LongRunning);
        }

        public async Task MainAsync()
        {
            //The Config defines the message cache size which enables the bot to remember the most recently sent
            //strings (e.g. in order to delete a message if it's content is deleted), using up lots of RAM if configured to high
            while (SelbevexCoreGame.GameShortCut?.DiscordManager != this) await Task.Delay(100); // the game takes this bot over once its settings are loaded
            // Gateway and REST endpoints come from the game settings rather than library defaults;
            // the MessageContent intent lets the handler read message text.
            var _config = new DiscordSocketConfig { MessageCacheSize = 100, GatewayIntents = GatewayIntents.AllUnprivileged | GatewayIntents.MessageContent,
                GatewayHost = SelbevexCoreGame.GameShortCut.Settings.DiscordGatewayUrl, RestClientProvider = _ => Discord.Net.Rest.DefaultRestClientProvider.Create()(SelbevexCoreGame.GameShortCut.Settings.DiscordApiUrl) };
            
            _client = new DiscordSocketClient(_config);
            await _client.LoginAsync(TokenType.Bot, this.discordToken);
            await _client.StartAsync();
            
            _client.Ready += () =>
            {
                Console.WriteLine("Bot is connected!");
                SelbevexCoreGame.GameShortCut.DiscordConnected = true;
                return Task.CompletedTask;
            };

            _client.MessageReceived += MessageReceived;

            // Delay(-1) never completes, so the client stays referenced and running for the life
            // of the process.
            await Task.Delay(-1);
        }

        /// <summary>
        /// Sees every message the bot can read, from any author; the command must match exactly,
        /// including case, so '!Song' falls to default and is ignored.
        /// </summary>
        private async Task MessageReceived(SocketMessage message)
        {
            // False whenever no Discord name is linked, so the song, share and error commands then
            // do nothing.
            var isMessageForMe = !string.IsNullOrWhiteSpace(SelbevexCoreGame.GameShortCut.UserSettings.DiscordUserName) && message.Author.Username.ToLower() == SelbevexCoreGame.GameShortCut.UserSettings.DiscordUserName.ToLower();

            // Splitting on single spaces keeps empty entries: '!register  abc' gives three parts,
            // which still works because the code is taken from the last part.
            var parts = message.Content.Split(' ');

            if (message.MentionedUsers != null && !string.IsNullOrWhiteSpace(SelbevexCoreGame.GameShortCut.UserSettings.DiscordUserName) && message.MentionedUsers.Any(x => x.Username.ToLower() == SelbevexCoreGame.GameShortCut.UserSettings.DiscordUserName.ToLower()))
            {
                if (!parts.First().StartsWith("!"))
                {
                }

            }

            var command = parts.First();

            switch (command)
            {
                case "!debugwhois":
                    // Answers anyone, reporting the game user name, the installed version and
                    // RegisterMode.
                    await message.Channel.SendMessageAsync(SelbevexCoreGame.GameShortCut.ValleVio.UserName + "[" + SelbevexCoreGame.GameShortCut.UpdateChecker.ActuallyVersionInstalled + "] - RM:" + RegisterMode.ToString());
                    break;


                case "!whois":
                    if (string.IsNullOrWhiteSpace(SelbevexCoreGame.GameShortCut.UserSettings.DiscordUserName))
                    {
                    }
                    else
                    {
                        // With no argument, or with the linked name as argument in any case, the
                        // reply names the linked account, its game user and version plus a profile
                        // link; otherwise nothing is sent.
                        if (parts.Length == 1 || parts[1].ToLower() == SelbevexCoreGame.GameShortCut.UserSettings.DiscordUserName.ToLower())
                        {
                            await message.Channel.SendMessageAsync("@" + SelbevexCoreGame.GameShortCut.UserSettings.DiscordUserName + "#" + SelbevexCoreGame.GameShortCut.UserSettings.DiscordDiscriminator + " is " + SelbevexCoreGame.GameShortCut.ValleVio.UserName + "[" + SelbevexCoreGame.GameShortCut.UpdateChecker.ActuallyVersionInstalled + "] - http://www.musicsite.example/profile/" + SelbevexCoreGame.GameShortCut.ValleVio.UserId.ToString());
                        }
                    }

                    break;
                case "!error":
                    if (isMessageForMe)
                    {
                        DoError("");
                    }
                    break;

                case "!register":
                    {
                        // Bare !register while registering: sends the author instructions by
                        // direct message only if no account is linked yet, and the wording depends
                        // on whether a code is waiting in RegKey.
                        if (parts.Length == 1 && RegisterMode)
                        {
                            var dm = await message.Author.CreateDMChannelAsync();
                            if (string.IsNullOrWhiteSpace(SelbevexCoreGame.GameShortCut.UserSettings.DiscordUserName))
                            {
                                if (string.IsNullOrWhiteSpace(RegKey))
                                {
                                    await dm.SendMessageAsync("To register your discord name with your selbevex, go to the 'discord options' in ezmuzes main menu, then type ```!register xxxxxx``` where xxxxxx is the code that selbevex gives you");
                                }
                                else
                                {
                                    await dm.SendMessageAsync("Type ```!register xxxxxx``` where xxxxxx is the code that selbevex gives you");
                                }
                            }
                        }
                        else
                        {
                            // Reached with an argument, or with RegisterMode off, in which case
                            // nothing happens.
                            if (RegisterMode && !string.IsNullOrWhiteSpace(RegKey))
                            {
                                // Case-insensitive, so '!register abcdef' matches a key of ABCDEF.
                                if (RegKey.ToLower() == parts.Last().ToLower())
                                {
                                    // registered - tx
                                    try
                                    {
                                        // Mode and key are cleared before anything that can throw,
                                        // so a later failure, which the empty catch hides, still
                                        // leaves the code used up.
                                        RegisterMode = false;
                                        RegKey = null;
                                        // The linking author's name and discriminator are stored
                                        // in the user settings before DoSaveSettingsNew is called.
                                        SelbevexCoreGame.GameShortCut.UserSettings.DiscordUserName = message.Author.Username;
                                        SelbevexCoreGame.GameShortCut.UserSettings.DiscordDiscriminator = message.Author.Discriminator;

                                        SelbevexCoreGame.GameShortCut.DoSaveSettingsNew();

                                        var simpleUserName = "Your username is now " + SelbevexCoreGame.GameShortCut.UserSettings.DiscordUserName;
                                        var chars = SelbevexCoreGame.GameShortCut.Assets.largeText.Characters;
                                        selbevex.Screens.ScreenManager.RemoveScreenScreensOfType<selbevex.Screens.DialogScreen>();
                                        SelbevexCoreGame.GameShortCut.EZSetAlert("Discord registered", simpleUserName, AlertTypes.happyface);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }
                    break;

                case "!song":
                    if (isMessageForMe)
                    {
                        SelbevexCoreGame.GameShortCut.MasterSong.DoSongEnd();
                        var msg = SelbevexCoreGame.GameShortCut.MasterSong.Name + " by " + SelbevexCoreGame.GameShortCut.MasterSong.Author;
                        // SongLength*4/BPM is passed to FromMinutes, so the quotient is read as
                        // minutes: SongLength 64 at 128 BPM gives 2, shown as 02:00.
                        var seconds = (float)((SelbevexCoreGame.GameShortCut.MasterSong.SongLength) * 4) / SelbevexCoreGame.GameShortCut.MasterSong.BPM;
                        msg += " [" + TimeSpan.FromMinutes(seconds).ToString(@"mm\:ss") + "]";

                        await message.Channel.SendMessageAsync(msg);
                    }
                    break;
                case "!share":
                    if (isMessageForMe)
                    {
                        // The share methods are async void, so the handler returns before
                        // rendering or uploading finishes and cannot await them.
                        ShareSongToDiscord(message.Channel);
                    }
                    break;
                case "!shareogg":
                    if (isMessageForMe)
                    {
                        ShareOggToDiscord(message.Channel);
                    }
                    break;
                case "!sharemp3":
                    if (isMessageForMe)
                    {
                        ShareMp3ToDiscord(message.Channel);
                    }

                    break;
                default:
                    break;
            }





        }

        public async void ShareSongToDiscord(ISocketMessageChannel channel)
        {
            var msg = "";
            // Only a project already saved to disk can be shared; otherwise the player sees an
            // alert and the channel gets a reply.
            if (string.IsNullOrWhiteSpace(SelbevexCoreGame.GameShortCut.MasterSong.FileSystemPath))
            {
                SelbevexCoreGame.GameShortCut.EZSetAlert("Cant share", "Cant share until saved", AlertTypes.exclamation);
                await channel.SendMessageAsync("Cant share until song is saved");
            }
            else
            {
                msg = SelbevexCoreGame.GameShortCut.MasterSong.Name + " by " + SelbevexCoreGame.GameShortCut.MasterSong.Author;
                SelbevexCoreGame.GameShortCut.MasterSong.DoSongEnd();
                var seconds = (float)((SelbevexCoreGame.GameShortCut.MasterSong.SongLength) * 4) / SelbevexCoreGame.GameShortCut.MasterSong.BPM;
                msg += " [" + TimeSpan.FromMinutes(seconds).ToString(@"mm\:ss") + "]";
                // Uploads the saved project file itself, captioned with title, author and length.
                var res = await TrySendFileAsync(channel, SelbevexCoreGame.GameShortCut.MasterSong.FileSystemPath ?? (Guid.NewGuid().ToString() + ".eez"), msg);
            }
        }

        public async void ShareMp3ToDiscord(ISocketMessageChannel channel)
        {
            // A fresh GUID names the temporary files in the working directory, so each share gets
            // its own file names.
            var guid = Guid.NewGuid().ToString();
            SelbevexCoreGame.GameShortCut.MasterSong.DoSongEnd();
            var msg = SelbevexCoreGame.GameShortCut.MasterSong.Name + " by " + SelbevexCoreGame.GameShortCut.MasterSong.Author;
            var seconds = (float)((SelbevexCoreGame.GameShortCut.MasterSong.SongLength) * 4) / SelbevexCoreGame.GameShortCut.MasterSong.BPM;
            msg += " [" + TimeSpan.FromMinutes(seconds).ToString(@"mm\:ss") + "]";

            if (SelbevexCoreGame.GameShortCut.AudioCore != null)
            {
                // Spins while the current AudioCore reports its render thread running, before that
                // AudioCore is replaced.
                while (SelbevexCoreGame.GameShortCut.AudioCore.RenderThreadRunning)
                {
                    Thread.Sleep(0);
                }
            }
            // A new AudioCore replaces the game's current one, then renders the song to raw PCM.
            SelbevexCoreGame.GameShortCut.AudioCore = new selbevex.AudioEngine.AudioCore(SelbevexCoreGame.GameShortCut, 0, true);

            SelbevexCoreGame.GameShortCut.AudioCore.RenderSongToPCM(guid + ".pcm");

            try
            {
                // Errors from stopping playback are ignored so the conversion and upload still go
                // ahead.
                SelbevexCoreGame.GameShortCut.StopSong();
            }
            catch { }

            SelbevexCoreGame.GameShortCut.AudioCore.ConvertPCMToMP3(guid + ".pcm", guid + ".mp3");

            var res2 = await TrySendFileAsync(channel, guid + ".mp3", msg);
            // Files are deleted ten seconds after the upload attempt; delete failures are ignored
            // and leave the files on disk.
            await Task.Delay(TimeSpan.FromSeconds(10));
            try
            {
                File.Delete(guid + ".mp3");
                File.Delete(guid + ".pcm");
            }
            catch { }

            Debug.WriteLine(res2);
        }

        public ISocketMessageChannel GetSongSharingChannel()
        {
            // Returns null when the client has no channel with this id or the channel cannot carry
            // messages.
            var chan = _client.GetChannel(602666529963769856ul);
            return chan as ISocketMessageChannel;
        }

        public async void ShareOggToDiscord(ISocketMessageChannel channel)
        {
            // Unlike the MP3 path, temporary files go under Settings.UserFolder; the flow is
            // otherwise the same.
            var guid = Settings.UserFolder + "/" + Guid.NewGuid().ToString();

            SelbevexCoreGame.GameShortCut.MasterSong.DoSongEnd();
            var msg = SelbevexCoreGame.GameShortCut.MasterSong.Name + " by " + SelbevexCoreGame.GameShortCut.MasterSong.Author;
            var seconds = (float)((SelbevexCoreGame.GameShortCut.MasterSong.SongLength) * 4) / SelbevexCoreGame.GameShortCut.MasterSong.BPM;
            msg += " [" + TimeSpan.FromMinutes(seconds).ToString(@"mm\:ss") + "]";

            if (SelbevexCoreGame.GameShortCut.AudioCore != null)
            {
                while (SelbevexCoreGame.GameShortCut.AudioCore.RenderThreadRunning)
                {
                    Thread.Sleep(0);
                }
            }
            SelbevexCoreGame.GameShortCut.AudioCore = new selbevex.AudioEngine.AudioCore(SelbevexCoreGame.GameShortCut, 0, true);

            SelbevexCoreGame.GameShortCut.AudioCore.RenderSongToPCM(guid + ".pcm");

            try
            {
                SelbevexCoreGame.GameShortCut.StopSong();
            }
            catch { }

            SelbevexCoreGame.GameShortCut.AudioCore.ConvertPCMToOGG(guid + ".pcm", guid + ".ogg");

            var res2 = await TrySendFileAsync(channel, guid + ".ogg", msg);
            await Task.Delay(TimeSpan.FromSeconds(10));
            try
            {
                File.Delete(guid + ".ogg");
                File.Delete(guid + ".pcm");
            }
            catch { }

            Debug.WriteLine(res2);
        }

        // an upload that fails (too large, connection lost) is logged: the callers are async void
        private static async Task<IUserMessage> TrySendFileAsync(ISocketMessageChannel channel, string path, string msg)
        {
            try
            {
                return await channel.SendFileAsync(path, msg, false, null, null, false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                // Callers only write the result to the debug output, so null just records a failed
                // upload.
                return null;
            }
        }

        /// <summary>
        /// Builds a six-letter code for !register from a 23-letter alphabet without I, O and S,
        /// giving 23^6 (about 148 million) possible codes.
        /// </summary>
        public String GenerateRegKey()
        {
            String validChars = "ABCDEFGHJKLMNPQRTUVWXYZ";
            var res = "";
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                var buffer = new byte[4];
                for (Int32 i = 0; i < 6; ++i)
                {
                    rng.GetBytes(buffer);
                    // Four random bytes read as an unsigned integer, reduced modulo 23: a value of
                    // 100 gives index 8, the letter J.
                    Int32 idx = (Int32)(BitConverter.ToUInt32(buffer, 0) % (UInt32)validChars.Length);
                    res += validChars.Substring(idx, 1);
                }
            }
            return res;
        }

        /// <summary>
        /// Posts to a fixed text channel; the as-cast gives null if the client has no text channel
        /// with that id.
        /// </summary>
        public async Task SendMessage(String msg)
        {
            var chans = _client.GroupChannels;

            var channel = _client.GetChannel(396876539465302019ul) as SocketTextChannel; 

            await channel.SendMessageAsync(msg);
        }

        public async Task DoError(String emsg = "")
        {
            // Does nothing unless an error message is waiting in Solids.CurrentErrorMessage.
            if (Solids.CurrentErrorMessage != null && !string.IsNullOrWhiteSpace(Solids.CurrentErrorMessage))
            {

                var chans = _client.GroupChannels;

                var channel = _client.GetChannel(597579404809338880ul) as SocketTextChannel; 

                string msg =
Solids.CurrentErrorMessage;

                // The error text is uploaded from memory as UTF-8, so no temporary file is
                // written.
                MemoryStream ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(msg));

                // Underscores and slashes are stripped from the label: 'a_b/c' gives
                // error_abc.json, and the default empty label gives error_.json.
                var fn = "error_" + emsg.Replace("_", "").Replace(@"\", "").Replace("/", "") + ".json";

                // This upload is outside the try, so if it throws, the returned task faults and
                // the song upload below is skipped.
                var res = await channel.SendFileAsync(ms, filename: fn, text: "Error log");

                // then try and upload the song project
                try { 
                    if (SelbevexCoreGame.GameShortCut.MasterSong != null)
                    {
                        SelbevexCoreGame.GameShortCut.MasterSong.DoSongEnd();
                        msg = SelbevexCoreGame.GameShortCut.MasterSong.Name + " by " + SelbevexCoreGame.GameShortCut.MasterSong.Author;
                        var seconds = (float)((SelbevexCoreGame.GameShortCut.MasterSong.SongLength) * 4) / SelbevexCoreGame.GameShortCut.MasterSong.BPM;
                        msg += " [" + TimeSpan.FromMinutes(seconds).ToString(@"mm\:ss") + "]";
                        // Writes the current song to its FileName with SongData.SaveSong, then
                        // uploads that file; any failure in this step is swallowed.
                        SongData.SaveSong(SelbevexCoreGame.GameShortCut.MasterSong.FileName, SelbevexCoreGame.GameShortCut.MasterSong);
                        var res2 = await channel.SendFileAsync(SelbevexCoreGame.GameShortCut.MasterSong.FileName, msg, false);

                        Debug.WriteLine(res2);
                    }
                }
                catch { }
            }
        }
    }
}
