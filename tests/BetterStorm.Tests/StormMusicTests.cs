/*
 * Writes one-second 440 Hz tone files into StormMusic.MusicFolder, as hand-built WAV or as Ogg
 * Vorbis encoded with OggVorbisEncoder, then runs storms in the harness. The tests check which
 * storm kind's song StormMusic picks, how its volume falls with distance, how it fades into the
 * next storm's song, how missing or unreadable files are reported, and how the drawer's controls
 * work. WithSongs wraps each test so the folder exists before any file is written and is removed
 * afterwards. The Ogg writer sends the three header packets, flushes them onto their own page,
 * then encodes in blocks and drains the packets into pages.
 */
using System;
using System.IO;
using System.Linq;
using OggVorbisEncoder;
using Encoding = System.Text.Encoding;
using UnityEngine;
using Xunit;

namespace BetterStorm.Tests
{
    public class StormMusicTests
    {
        [Fact]
        public void WavSongPlaysLouderTowardTheStormsCentre()
        {
            WithSongs(() =>
            {
                // The file is named after the storm kind, so this becomes the sandstorm's song.
                WriteWav("Sandstorm.wav", 1f);
                using (var game = new GameHarness(save: GameHarness.SaveWithOnly(("sandstorm", 0f, 0f))))
                {
                    game.Step(1.5f);
                    Assert.Equal(StormKind.Sandstorm, StormMusic.Playing);
                    Assert.True(StormMusic.Source.isPlaying);
                    Assert.Equal(1f, StormMusic.Source.clip.length, 2);
                    // At the storm's centre the song plays at 0.5.
                    Assert.Equal(0.5f, StormMusic.Source.volume, 0.001f);
                    Assert.Contains("Storm music for Sandstorm loaded (1 s).", game.Log);

                    // Halfway to the sandstorm's outer edge (radius 3000 plus the region's storm range 5000).
                    game.Scene.Player.position = new Vector3(0f, 0f, 4000f);
                    game.Step(0.5f);
                    Assert.Equal(0.275f, StormMusic.Source.volume, 0.001f);
                    // Near the edge a song keeps a little over a tenth of its volume.
                    game.Scene.Player.position = new Vector3(0f, 0f, 7900f);
                    game.Step(0.5f);
                    Assert.Equal(0.0556f, StormMusic.Source.volume, 0.001f);
                    Assert.Empty(game.Errors);
                }
            });
        }

        [Fact]
        public void SongFadesOutBeforeTheNextStormsOggSongStarts()
        {
            WithSongs(() =>
            {
                WriteWav("Sandstorm.wav", 1f);
                // The High Pressure storm reports its kind as Doldrums, so HighPressure.ogg serves
                // that kind.
                WriteOgg("HighPressure.ogg", 1f);
                using (var game = new GameHarness(save: GameHarness.SaveWithOnly(("sandstorm", 0f, 0f), ("high-pressure", 0f, 20000f))))
                {
                    game.Step(1.5f);
                    Assert.Equal(StormKind.Sandstorm, StormMusic.Playing);

                    game.Scene.Player.position = new Vector3(0f, 0f, 20000f);
                    // After 2.5 s in the High Pressure the sandstorm song is still the one
                    // playing, faded to half of its 0.5.
                    game.Step(2.5f);
                    Assert.Equal(StormKind.Sandstorm, StormMusic.Playing);
                    Assert.Equal(0.25f, StormMusic.Source.volume, 0.001f);
                    // Three more seconds finish the fade-out and bring the new song in at full
                    // volume.
                    game.Step(3f);
                    Assert.Equal(StormKind.Doldrums, StormMusic.Playing);
                    Assert.Equal("Better Storm music HighPressure", StormMusic.Source.clip.name);
                    Assert.Equal(1f, StormMusic.Source.clip.length, 1);
                    Assert.Equal(0.5f, StormMusic.Source.volume, 0.001f);
                    Assert.True(StormMusic.Source.isPlaying);
                    // Once the switch is done, the old storm's clip is no longer held.
                    Assert.False(StormMusic.TryGetClip(StormKind.Sandstorm, out _));
                    Assert.Empty(game.Errors);
                }
            });
        }

        [Fact]
        public void MissingAndUndecodableSongsLeaveTheirStormSilent()
        {
            WithSongs(() =>
            {
                // The .ogg is read before the .wav beside it.
                File.WriteAllBytes(Path.Combine(StormMusic.MusicFolder, "DryThunderstorm.ogg"), Encoding.ASCII.GetBytes("not a song"));
                WriteWav("DryThunderstorm.wav", 1f);
                using (var game = new GameHarness(save: GameHarness.SaveWithOnly(("dry-thunderstorm", 0f, 0f), ("high-pressure", 0f, 20000f))))
                {
                    game.Step(1.5f);
                    // A failed load is reported three ways: the failed flag, the "can't play"
                    // state and exactly one log line. Playing stays at Vanilla.
                    Assert.True(StormMusic.Failed(StormKind.DryThunderstorm));
                    Assert.Equal("can't play", StormMusic.FileState(StormKind.DryThunderstorm));
                    Assert.Single(game.Log, line => line.StartsWith("Storm music for DryThunderstorm could not be loaded"));
                    Assert.Equal(StormKind.Vanilla, StormMusic.Playing);

                    game.Scene.Player.position = new Vector3(0f, 0f, 20000f);
                    game.Step(1f);
                    Assert.True(StormMusic.Failed(StormKind.Doldrums));
                    Assert.Equal("no file", StormMusic.FileState(StormKind.Doldrums));
                    Assert.Equal(StormKind.Vanilla, StormMusic.Playing);
                    // No song has played in this run, so no audio source was ever created.
                    Assert.Null(StormMusic.Source);
                }
            });
        }

        [Fact]
        public void DrawerTogglesTheSongTheLoopAndTheVolume()
        {
            WithSongs(() =>
            {
                WriteWav("Sandstorm.wav", 1f);
                using (var game = new GameHarness(otherPlugins: true, save: GameHarness.SaveWithOnly(("sandstorm", 0f, 0f))))
                {
                    game.Step(1.5f);
                    // Only the music drawer is shown, so the drawn controls belong to it alone.
                    Drawers.Set("Magnetic Mist Debug", false);
                    Drawers.Set("Storm Music", true);
                    // The storm toggle's label names the kind together with its load state.
                    Assert.Contains(GUILayout.Drawn, control => control.Kind == "Toggle" && control.Text == "Sandstorm (loaded)");

                    // The queued answers are returned by the matching controls on the next Draw
                    // call.
                    GUILayout.Answer("HorizontalSlider", 0.8f);
                    GUILayout.Answer("Loop the song", false);
                    Drawers.Draw();
                    game.Step(1.5f);
                    Assert.Equal(0.8f, StormMusic.Source.volume, 0.001f);
                    Assert.False(StormMusic.Source.loop);
                    // With looping off, the one-second clip ends during the 1.5 s step. The source
                    // stops, but Sandstorm is still reported as the kind playing.
                    Assert.False(StormMusic.Source.isPlaying);
                    Assert.Equal(StormKind.Sandstorm, StormMusic.Playing);

                    GUILayout.Answer("Loop the song", true);
                    Drawers.Draw();
                    game.Step(0.5f);
                    // Turning the loop back on restarts the song within half a second.
                    Assert.True(StormMusic.Source.isPlaying);

                    GUILayout.Answer("Sandstorm", false);
                    Drawers.Draw();
                    // After its song is unticked, the sandstorm fades out and Vanilla is reported
                    // even though the player is still at the centre.
                    game.Step(5.5f);
                    Assert.Equal(StormKind.Vanilla, StormMusic.Playing);
                    Assert.False(StormMusic.Source.isPlaying);
                }
            });
        }

        internal static void WithSongs(Action test)
        {
            Directory.CreateDirectory(StormMusic.MusicFolder);
            try
            {
                test();
            }
            finally
            {
                // Deleting recursively removes every song written by the test, even when the test
                // throws.
                Directory.Delete(StormMusic.MusicFolder, true);
            }
        }

        private static float[] Tone(int rate, float seconds)
        {
            // The sample count is rate × seconds, truncated, and the 0.3 amplitude leaves headroom
            // below full scale.
            var samples = new float[(int)(rate * seconds)];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = 0.3f * (float)Math.Sin(2 * Math.PI * 440 * i / rate);
            }
            return samples;
        }

        /// <summary>
        /// A RIFF header and 16-bit mono PCM.
        /// </summary>
        internal static void WriteWav(string name, float seconds)
        {
            const int rate = 8000;
            float[] tone = Tone(rate, seconds);
            using (var writer = new BinaryWriter(File.Create(Path.Combine(StormMusic.MusicFolder, name))))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after these first 8 bytes: 36 bytes of header
                // for a 16-byte fmt chunk, plus the data bytes.
                writer.Write(36 + tone.Length * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                // Format 1 is plain PCM, followed by a channel count of 1 for mono.
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(rate);
                // For 16-bit mono the byte rate is the sample rate × 2, and each block is 2 bytes.
                writer.Write(rate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(tone.Length * 2);
                foreach (float sample in tone)
                {
                    // Scaling by short.MaxValue stays in range because the tone never exceeds 0.3.
                    writer.Write((short)(sample * short.MaxValue));
                }
            }
        }

        private static void WriteOgg(string name, float seconds)
        {
            const int rate = 44100;
            float[] tone = Tone(rate, seconds);
            // Variable bit rate at quality 0.5, mono, 44100 Hz.
            VorbisInfo info = VorbisInfo.InitVariableBitRate(1, rate, 0.5f);
            var ogg = new OggStream(1);
            ogg.PacketIn(HeaderPacketBuilder.BuildInfoPacket(info));
            ogg.PacketIn(HeaderPacketBuilder.BuildCommentsPacket(new Comments()));
            ogg.PacketIn(HeaderPacketBuilder.BuildBooksPacket(info));
            using (var file = File.Create(Path.Combine(StormMusic.MusicFolder, name)))
            {
                // The headers end their own page, as Vorbis requires.
                Flush(ogg, file, true);
                ProcessingState state = ProcessingState.Create(info);
                for (int at = 0; at < tone.Length; at += 1024)
                {
                    // The final block is shorter when the tone length is not a multiple of 1024.
                    int length = Math.Min(1024, tone.Length - at);
                    // The outer array holds one sample array per channel, here just the one
                    // channel.
                    state.WriteData(new[] { tone.Skip(at).Take(length).ToArray() }, length, 0);
                    Drain(state, ogg, file);
                }
                state.WriteEndOfStream();
                Drain(state, ogg, file);
                // A forced flush writes the last partly filled page, which would otherwise be
                // lost.
                Flush(ogg, file, true);
            }
        }

        private static void Drain(ProcessingState state, OggStream ogg, Stream file)
        {
            // Packets are drained until the encoder has none left or the stream has ended, and
            // each one is added before pages are written.
            while (!ogg.Finished && state.PacketOut(out OggPacket packet))
            {
                ogg.PacketIn(packet);
                Flush(ogg, file, false);
            }
        }

        private static void Flush(OggStream ogg, Stream file, bool force)
        {
            // Without force, only full pages come out. With force, a partly filled page is emitted
            // too.
            while (ogg.PageOut(out OggPage page, force))
            {
                file.Write(page.Header, 0, page.Header.Length);
                file.Write(page.Body, 0, page.Body.Length);
            }
        }
    }
}
