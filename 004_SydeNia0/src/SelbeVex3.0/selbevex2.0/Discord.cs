/*
 * Connects a Discord bot and turns chat commands into actions on the running selbevex instance,
 * reached through selbevex.Game1.GameShortCut. The constructor starts MainAsync without awaiting
 * it; MainAsync logs in, starts the client, attaches the handlers and then waits forever.
 * MessageReceived dispatches on the first space-separated word, and the error and song commands
 * act only for the Discord account stored in the settings. That account is bound by a code: while
 * RegisterMode is set and RegKey holds a code, such as one from GenerateRegKey, "!register CODE"
 * stores the sender's name and discriminator.
 */
using Discord.WebSocket;
using System;
using System.Linq;
using System.Threading;

namespace dorvezo
{
	public class DiscordManager
	{
		private DiscordSocketClient _client;
		/// <summary>
		/// Code a user must send with !register. It is cleared after a successful match, so one
		/// code binds only once.
		/// </summary>
		public string RegKey { get; internal set; }
		string discordToken = "YOUR_DISCORD_BOT_TOKEN";

		public string CrashSong { get; internal set; }

		string url = "https://discordapp.com/api/webhooks/YOUR_WEBHOOK_ID/YOUR_WEBHOOK_TOKEN";
		string announcedVersion = null;
		/// <summary>
		/// Gates !register: both the instruction reply and the code check need it true, and a
		/// successful match sets it back to false.
		/// </summary>
		public bool RegisterMode = false;

		public DiscordManager()
		{
			// Not awaited, so the constructor returns at the first await inside MainAsync and the
			// connection continues in the background.
			MainAsync();
		}

		public async System.Threading.Tasks.Task MainAsync()
		{
			// Keeps the latest 100 messages per channel, so MessageUpdated can usually find the
			// earlier version of an edited message without downloading it.
			var _config = new DiscordSocketConfig { MessageCacheSize = 100 };
			_client = new DiscordSocketClient(_config);

			await _client.LoginAsync(Discord.TokenType.Bot, discordToken);
			await _client.StartAsync();

			_client.MessageUpdated += MessageUpdated;
			_client.Ready += () =>
			{
				Console.WriteLine("Bot is connected!");
				return System.Threading.Tasks.Task.CompletedTask;
			};

			_client.MessageReceived += MessageReceived;
			// Delay(-1) never completes, which keeps this task pending for the life of the
			// process.
			await System.Threading.Tasks.Task.Delay(-1);
		}

		private async System.Threading.Tasks.Task MessageReceived(SocketMessage message)
		{
			// True only when a username is registered, the sender is not a webhook, the name
			// matches ignoring case and the discriminator matches exactly. !error, !song and the
			// share commands do nothing otherwise.
			bool isMessageForMe = !string.IsNullOrWhiteSpace(selbevex.Game1.GameShortCut.Settings.DiscordUserName)
				&& !message.Author.IsWebhook
				&& message.Author.Username.ToLower() == selbevex.Game1.GameShortCut.Settings.DiscordUserName.ToLower()
				&& string.Equals(message.Author.Discriminator, selbevex.Game1.GameShortCut.Settings.DiscordDiscriminator, StringComparison.Ordinal);
			string[] parts = message.Content.Split(' ');

			if (message.MentionedUsers != null)
			{
				if (!string.IsNullOrWhiteSpace(selbevex.Game1.GameShortCut.Settings.DiscordUserName) && message.MentionedUsers.Any(x => x.Username.ToLower() == selbevex.Game1.GameShortCut.Settings.DiscordUserName.ToLower()))
				{
					if (!parts.First().StartsWith("!"))
					{
						// Mentions arrive as <@id> markup, so the text between the first and
						// second '>' is what follows the mention; for example, "<@id> hi" alerts "
						// hi".
						selbevex.Game1.GameShortCut.EZSetAlert("Discord message from " + message.Author.Username, message.Content.Split('>')[1], selbevex.AlertTypes.transmit);
					}
				}
			}

			// Matching is on the exact first word, so "!song" matches but "!Song" or "!song," do
			// not.
			switch (parts.First())
			{
				case "!oprah":
					if (parts.Length > 1)
						announcedVersion = parts[1];
					break;
				case "!whatis":
					if (parts.Length <= 1)
						break;
					// Only one fixed username, compared in lower case, can trigger these replies.
					if (message.Author.Username.ToLower() != "bandleader")
						break;
					string whatis = parts[1].ToLower();
					switch (whatis)
					{
						case "theairspeedvelocityofanunladenswallow":
							{
								selbevex.Game1.GameShortCut.EZSetAlert("What do you mean?", "African or European swallow?", selbevex.AlertTypes.oprah);
								break;
							}
						case "love":
							{
								selbevex.Game1.GameShortCut.EZSetAlert("Baby dont hurt me", "Dont hurt me", selbevex.AlertTypes.oprah);
								break;
							}
						case "wrongwithyou":
							{
								selbevex.Game1.GameShortCut.EZSetAlert("Not enough oprah", "Gimmie more oprah", selbevex.AlertTypes.oprah);
								break;
							}
						case "thetime":
							await message.Channel.SendMessageAsync("@" + selbevex.Game1.GameShortCut.Settings.DiscordUserName + "#" + selbevex.Game1.GameShortCut.Settings.DiscordDiscriminator + " - " + DateTime.Now.ToString(), true);
							break;
						default:
							break;
					}
					break;
				case "!doot":
					{
						selbevex.Game1.GameShortCut.EZSetAlert("DOOT!", "Dooty dooty doot doot", selbevex.AlertTypes.oprah);
						break;
					}
				case "!annoy":
					{
						await message.Channel.SendMessageAsync("doot", true);
						break;
					}
				case "!whois":
					{
						if (string.IsNullOrWhiteSpace(selbevex.Game1.GameShortCut.Settings.DiscordUserName))
							break;
						// A bare !whois, or one naming the registered user in any case, gets the
						// profile reply; any other name is ignored.
						if (parts.Length == 1 || parts[1].ToLower() == selbevex.Game1.GameShortCut.Settings.DiscordUserName.ToLower())
						{
							await message.Channel.SendMessageAsync
								("@" + selbevex.Game1.GameShortCut.Settings.DiscordUserName + "#" + selbevex.Game1.GameShortCut.Settings.DiscordDiscriminator + " is " + selbevex.Game1.GameShortCut.ValleVio.UserName + "[" + selbevex.Game1.GameShortCut.UpdateChecker.ActuallyVersionInstalled + "]"
								+ " - http://www.musicapp.example/profile/" + selbevex.Game1.GameShortCut.ValleVio.UserId);
						}
						break;
					}
				case "!error":
					{
						if (!isMessageForMe)
							break;

						if (!string.IsNullOrWhiteSpace(Program.CurrentErrorMessage))
						{
							string msg = Program.CurrentErrorMessage;
							// Discord messages are limited to 2000 characters, so longer error
							// text is cut to its first 1999; for example, 2500 characters become
							// 1999.
							if (msg.Length > 2000)
							{
								msg = msg.Substring(0, 1999);
							}
							await message.Channel.SendMessageAsync(msg);

							// After the error text, the current song is also saved and uploaded,
							// the same way as !share.
							selbevex.Game1.GameShortCut.MasterSong.DoSongEnd();
							msg = selbevex.Game1.GameShortCut.MasterSong.Name + " by " + selbevex.Game1.GameShortCut.MasterSong.Author;
							// Length in minutes is SongLength * 4 / BPM. For example, 64 and 128
							// give 2.0, printed as "02:00"; the mm format drops whole hours.
							float length = ((float)selbevex.Game1.GameShortCut.MasterSong.SongLength * 4) / selbevex.Game1.GameShortCut.MasterSong.BPM;
							msg += " [" + TimeSpan.FromMinutes(length).ToString(@"mm\:ss") + "]";
							// Saving to FileName before SendFileAsync makes the upload carry the
							// song's current state.
							selbevex.SongData.SaveSong(selbevex.Game1.GameShortCut.MasterSong.FileName, selbevex.Game1.GameShortCut.MasterSong);
							var ret = await message.Channel.SendFileAsync(selbevex.Game1.GameShortCut.MasterSong.FileName, msg);
							System.Diagnostics.Debug.WriteLine(ret);
						}
						break;
					}
				case "!register":
					{
						// A bare !register during RegisterMode sends a direct message only if no
						// username is registered yet. Which text it sends depends on whether
						// RegKey is set.
						if (parts.Length == 1 && RegisterMode)
						{
							var dm = await message.Author.GetOrCreateDMChannelAsync();
							if (string.IsNullOrWhiteSpace(selbevex.Game1.GameShortCut.Settings.DiscordUserName))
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
							break;
						}

						if (RegisterMode && !string.IsNullOrWhiteSpace(RegKey))
						{
							// The last word is compared ignoring case, so "!register abcdef"
							// matches a key of "ABCDEF".
							if (RegKey.ToLower() == parts.Last().ToLower())
							{
								// Clearing RegisterMode and RegKey before saving stops the same
								// code from binding a second account.
								RegisterMode = false;
								RegKey = null;
								selbevex.Game1.GameShortCut.Settings.DiscordUserName = message.Author.Username;
								selbevex.Game1.GameShortCut.Settings.DiscordDiscriminator = message.Author.Discriminator;
								selbevex.Game1.GameShortCut.DoSaveSettingsNew();
								string simpleUserName = "Your username is now " + selbevex.Game1.GameShortCut.Settings.DiscordUserName;
								var xxc = selbevex.Game1.GameShortCut.Assets.largeText.Characters;
								selbevex.Game1.GameShortCut.EZSetAlert("Discord registered", simpleUserName, selbevex.AlertTypes.happyface);
							}
						}
						break;
					}
				case "!song":
					{
						if (!isMessageForMe)
							break;
						selbevex.Game1.GameShortCut.MasterSong.DoSongEnd();
						string msg = selbevex.Game1.GameShortCut.MasterSong.Name + " by " + selbevex.Game1.GameShortCut.MasterSong.Author;
						float length = ((float)selbevex.Game1.GameShortCut.MasterSong.SongLength * 4) / selbevex.Game1.GameShortCut.MasterSong.BPM;
						msg += " [" + TimeSpan.FromMinutes(length).ToString(@"mm\:ss") + "]";
						await message.Channel.SendMessageAsync(msg);
						break;
					}
				case "!share":
					{
						if (!isMessageForMe)
							break;

						selbevex.Game1.GameShortCut.MasterSong.DoSongEnd();
						string msg = selbevex.Game1.GameShortCut.MasterSong.Name + " by " + selbevex.Game1.GameShortCut.MasterSong.Author;
						{
							float length = ((float)selbevex.Game1.GameShortCut.MasterSong.SongLength * 4) / selbevex.Game1.GameShortCut.MasterSong.BPM;
							msg += " [" + TimeSpan.FromMinutes(length).ToString(@"mm\:ss") + "]";
						}
						selbevex.SongData.SaveSong(selbevex.Game1.GameShortCut.MasterSong.FileName, selbevex.Game1.GameShortCut.MasterSong);
						var ret = await message.Channel.SendFileAsync(selbevex.Game1.GameShortCut.MasterSong.FileName, msg);
						System.Diagnostics.Debug.WriteLine(ret);
						break;
					}
				case "!shareogg":
					{
						if (!isMessageForMe)
							break;
						// A fresh GUID names the temporary .pcm and .ogg files, so separate
						// requests write to distinct files.
						string guid = Guid.NewGuid().ToString();

						selbevex.Game1.GameShortCut.MasterSong.DoSongEnd();
						string msg = selbevex.Game1.GameShortCut.MasterSong.Name + " by " + selbevex.Game1.GameShortCut.MasterSong.Author;
						float length = ((float)selbevex.Game1.GameShortCut.MasterSong.SongLength * 4) / selbevex.Game1.GameShortCut.MasterSong.BPM;
						msg += " [" + TimeSpan.FromMinutes(length).ToString(@"mm\:ss") + "]";

						if (selbevex.Game1.GameShortCut.AudioCore != null)
						{
							// Waits until the existing engine's render thread stops before a new
							// AudioCore replaces it.
							while (selbevex.Game1.GameShortCut.AudioCore.RenderThreadRunning)
							{
								System.Threading.Thread.Sleep(0);
							}
						}
						selbevex.Game1.GameShortCut.AudioCore = new AudioEngine.AudioCore(selbevex.Game1.GameShortCut, 0.0f, true);
						selbevex.Game1.GameShortCut.AudioCore.RenderSongToPCM(guid + ".pcm");

						try
						{
							// Any failure while stopping playback is ignored, so encoding and
							// upload still run.
							selbevex.Game1.GameShortCut.StopSong();
						}
						catch
						{
						}

						selbevex.Game1.GameShortCut.AudioCore.ConvertPCMToOGG(guid + ".pcm", guid + ".ogg");
						var ret = await message.Channel.SendFileAsync(guid + ".ogg", msg);
						// The files are deleted only after a 10-second wait following the upload,
						// and failed deletes are ignored.
						await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(10.0f));
						try
						{
							System.IO.File.Delete(guid + ".ogg");
							System.IO.File.Delete(guid + ".pcm");
						}
						catch (Exception e)
						{

						}
						System.Diagnostics.Debug.WriteLine(ret);
						break;
					}
				case "!sharemp3":
					{
						if (!isMessageForMe)
							break;
						// Follows the same steps as !shareogg, but encodes the PCM to MP3.
						string guid = Guid.NewGuid().ToString();

						selbevex.Game1.GameShortCut.MasterSong.DoSongEnd();
						string msg = selbevex.Game1.GameShortCut.MasterSong.Name + " by " + selbevex.Game1.GameShortCut.MasterSong.Author;
						float length = ((float)selbevex.Game1.GameShortCut.MasterSong.SongLength * 4) / selbevex.Game1.GameShortCut.MasterSong.BPM;
						msg += " [" + TimeSpan.FromMinutes(length).ToString(@"mm\:ss") + "]";

						if (selbevex.Game1.GameShortCut.AudioCore != null)
						{
							while (selbevex.Game1.GameShortCut.AudioCore.RenderThreadRunning)
							{
								System.Threading.Thread.Sleep(0);
							}
						}
						selbevex.Game1.GameShortCut.AudioCore = new AudioEngine.AudioCore(selbevex.Game1.GameShortCut, 0.0f, true);
						selbevex.Game1.GameShortCut.AudioCore.RenderSongToPCM(guid + ".pcm");
						try
						{
							selbevex.Game1.GameShortCut.StopSong();

						}
						catch
						{

						}
						selbevex.Game1.GameShortCut.AudioCore.ConvertPCMToMP3(guid + ".pcm", guid + ".mp3");
						var ret = await message.Channel.SendFileAsync(guid + ".mp3", msg);
						await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(10.0f));
						try
						{
							System.IO.File.Delete(guid + ".mp3");
							System.IO.File.Delete(guid + ".pcm");
						}
						catch (Exception e)
						{

						}
						System.Diagnostics.Debug.WriteLine(ret);
						break;
					}

			}
		}

		public string GenerateRegKey()
		{
			// 23 capital letters; I, O and S are absent.
			string allowed = "ABCDEFGHJKLMNPQRTUVWXYZ";
			string ret = "";
			using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
			{
				byte[] buffer = new byte[1];
				// 256 % 23 = 3, so limit is 253. Bytes 253 to 255 are drawn again, which leaves 11
				// byte values per letter so every letter is equally likely.
				int limit = 256 - (256 % allowed.Length);
				// Six letters give 23^6, about 148 million, possible codes.
				for (int i = 0; i < 6; i++)
				{
					do
					{
						rng.GetBytes(buffer);
					} while (buffer[0] >= limit);
					int index = buffer[0] % allowed.Length;
					ret += allowed.Substring(index, 1);
				}
			}
			return ret;
		}

		private async System.Threading.Tasks.Task MessageUpdated(Discord.Cacheable<Discord.IMessage, ulong> before, SocketMessage after, ISocketMessageChannel channel)
		{
			// If the message was not in the cache, downloading it will result in getting a copy of `after`.
			var message = await before.GetOrDownloadAsync();
			System.Diagnostics.Debug.WriteLine("got message:");
			System.Diagnostics.Debug.WriteLine(message.Author);
			System.Diagnostics.Debug.WriteLine(message.Author.Username);

			System.Diagnostics.Debug.WriteLine(message);
			// This checks the earlier version, so the reply comes when a message that was exactly
			// "!error" is edited, not when one is edited into "!error".
			if (message.Content == "!error")
			{
				await message.Channel.SendMessageAsync("Finding errors!");
			}
			Console.WriteLine($"{message} -> {after}");
		}

		public async System.Threading.Tasks.Task SendMessage(string msg)
		{
			var chans = _client.GroupChannels;
			// The channel is looked up by a fixed ID, and the as cast yields null when that ID is
			// not a known text channel.
			var channel = _client.GetChannel(396876539465302019) as SocketTextChannel; // Gets the channel to send the message in
			await channel.SendMessageAsync(msg); //Sends a message to the channel specified above

		}
	}
}
