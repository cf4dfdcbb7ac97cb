using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Windows.Media.Control;
using WindowsNotch.Controls;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace WindowsNotch
{
    public partial class IslandWindow : Window
    {
        /// <summary>
        /// Put the island through a fixed series of poses and save contact
        /// sheets of what it looks like: resting and expanded over a demo
        /// track, asleep and waking, showing lyrics, the intro as it first
        /// plays, as a greeting, calmly and as previewed from Settings, the
        /// handover from the intro's light to the rim (with a text log of
        /// the measurements), and the island being picked up, put down, sent
        /// home, flicked up and brought back. The sheets are named after
        /// <paramref name="path"/>.
        /// </summary>
        public async Task ShootFilmstripAsync(string path)
        {
            // The cursor timer is stopped so pointer movement cannot change the island's state
            // while frames are being captured.
            _cursorTimer.Stop();
            FreezeGlowForCapture();

            // Refresh the wallpaper and show the demo track.
            if (_wallpaper != null)
                await _wallpaper.RefreshAsync(tint: true);
            _vm.ApplyMedia(CreateDemoSnapshot());
            UpdateMode();
            // This delay gives the album art and its colours time to arrive before the first
            // capture.
            await Task.Delay(1200);     // album art and colours arriving

            // 1: the island at rest.
            var middle = new List<BitmapSource> { Capture() };

            // 2: the full expanded island, then folding back.
            _vm.HoldOpen(true);
            Expand(IslandTab.Home);
            await CaptureFor(middle, 15);
            await Task.Delay(400);      // let the image cells resolve
            _vm.HoldOpen(false);
            Collapse();
            await CaptureFor(middle, 8);
            SaveSheet(middle, path, false);
            // The pill style is set and the track reapplied, so the sleep sheet starts from a
            // known awake pill.
            _settings.Style = IslandStyle.Pill;
            _vm.ApplyMedia(CreateDemoSnapshot());
            _asleep = false;
            UpdateMode();
            await Task.Delay(900);      // face cells resolve

            // 3: awake, then asleep, then the hover dwell filling up step by
            // step, then waking from rest.
            var before = new List<BitmapSource> { Capture(dark: true) };
            _asleep = true;
            UpdateMode();
            await CaptureFor(before, 7, dark: true);
            int dwellSteps = 8;
            for (int step = 1; step <= dwellSteps; step++)
            {
                // The fraction climbs from 0.125 to exactly 1.0 on the last step, so the final
                // frame shows a full dwell.
                SetDwell((double)step / dwellSteps);
                // Each of the eight steps waits an eighth of the hover-open time, so the dwell
                // frames span one full hover delay; at 2 seconds that is 250 ms per frame and 2
                // seconds in all.
                await Task.Delay((int)(_settings.HoverOpenSeconds * 1000 / dwellSteps));
                before.Add(Capture(dark: true));
            }
            // The dwell is cleared before waking, so the wake frames show no leftover fill.
            SetDwell(0);
            AdvanceFromRest();
            await CaptureFor(before, 9, dark: true);
            SaveSheet(before, Path.ChangeExtension(path, null) + "-sleep.png", true);

            // 4: lyrics being played (its own sheet, lyrics take the whole
            // pill width as ephemeral content)
            _settings.ShowLyrics = true;
            // The demo track has no synced lyrics; fake a loaded set so the
            // playing view is what gets captured.
            var lyricsSnap = CreateDemoSnapshot() with { Position = TimeSpan.Zero, PositionTakenAt = DateTimeOffset.Now };
            _vm.ApplyMedia(lyricsSnap);
            // The lyrics are tied to this track key, so the fake set counts as loaded for the
            // track now showing.
            _lyricsTrack = lyricsSnap.TrackKey;
            _lyrics = new[]
            {
                new LyricLine(TimeSpan.Zero, "Neon lights are calling out my name"),
                new LyricLine(TimeSpan.FromSeconds(1), "Oh-oh"),
                new LyricLine(TimeSpan.FromSeconds(2), string.Empty),
                new LyricLine(TimeSpan.FromSeconds(3), "City of a thousand flames tonight"),
            };
            _lyricsState = LyricsState.Ready;
            // int.MinValue matches no real line index, so the first tick always counts as a change
            // and puts a line on screen.
            _lyricsIndex = int.MinValue;    // force the first display
            // The lyrics are meant to be seen in the asleep pill, so every open state is cleared
            // before UpdateMode.
            _expanded = _mid = _glance = false;
            _asleep = true;
            UpdateMode();
            List<BitmapSource> lyrics = new();
            // Twenty-eight frames 120 ms apart cover about 3.4 seconds, enough to pass all four
            // lines, which start one second apart, including the empty one at 2 seconds.
            for (int i = 0; i < 28; i++)
            {
                // Forcing the tick refreshes the line every frame instead of waiting for the
                // lyrics timer.
                TickLyrics();
                await Task.Delay(120);
                lyrics.Add(Capture(dark: true));
            }
            SaveSheet(lyrics, Path.ChangeExtension(path, null) + "-lyrics.png", true);
            ResetLyrics();
            _settings.ShowLyrics = false;
            // These check overrides are set to false for the intro frames and reset to null once
            // the preview is filmed.
            _reduceMotionForCheck = false;
            _fullscreenForCheck = false;
            // A fixed clock keeps any time the intro shows the same on every run.
            _introTimeForPictures = new DateTime(2026, 11, 11, 9, 41, 0);

            // The intro, filmed as it first plays, as a greeting, calmly, and
            // as previewed from Settings.
            _settings.Style = IslandStyle.Pill;
            _vm.ApplyMedia(null);
            _expanded = _mid = _glance = false;
            _asleep = true;
            UpdateMode();
            await Task.Delay(900);
            var (intro, introText) = await FilmIntroAsync(() => PlayIntroNow(IntroKind.Hello, false), 100, 3100);
            SaveSheet(intro, Path.ChangeExtension(path, null) + "-intro.png", true, introText, 1.0);
            _asleep = true;
            UpdateMode();
            await Task.Delay(900);
            (intro, introText) = await FilmIntroAsync(Greet, 100, 2700);
            SaveSheet(intro, Path.ChangeExtension(path, null) + "-intro-again.png", true, introText, 1.0);
            _asleep = true;
            UpdateMode();
            await Task.Delay(900);
            (intro, introText) = await FilmIntroAsync(() => PlayIntroNow(IntroKind.Hello, true), 200, 2600);
            SaveSheet(intro, Path.ChangeExtension(path, null) + "-intro-calm.png", true, introText, 1.0);
            // The intro is dropped before Settings opens, so the preview starts from nothing.
            DropIntro();
            // Sleep is turned off while Settings is open so the island stays expanded for the
            // preview; it is turned back on right after.
            _settings.SleepWhenIdle = false;
            Expand(IslandTab.Settings);
            _vm.Settings.Section = "Island";
            await Task.Delay(900);
            (intro, introText) = await FilmIntroAsync(() => _vm.Settings.PreviewIntroCommand.Execute(null), 60, 1080, true);
            SaveSheet(intro, Path.ChangeExtension(path, null) + "-intro-preview.png", true, introText, 0.5);
            DropIntro();
            _settings.SleepWhenIdle = true;
            _vm.Settings.Section = "Glow";
            Sleep();
            _reduceMotionForCheck = null;
            _fullscreenForCheck = null;
            _introTimeForPictures = null;

            // The handover: the light running round and the rim, each alone,
            // then the outline as seen across the settle.
            var hello = new List<BitmapSource>();
            var helloText = new List<string>();
            var pictureText = new StringBuilder(
                "look: " + (App.ShippedLook ? "as Islet ships" : "the fixed one the checks use") + Environment.NewLine);
            // 860 ms and 2500 ms are the two instants where the light and the rim are drawn alone
            // and compared colour by colour.
            foreach (double time in new[] { 860.0, 2500.0 })
            {
                PoseIntro(time, IntroKind.Hello, DateTime.Now);
                BitmapSource line = Middle(Only(new UIElement[] { IntroHost }, false));
                BitmapSource rim = Middle(Only(new UIElement[] { RimHost }, false));
                (int both, int most) = ColourGap(line, rim);
                hello.Add(line);
                hello.Add(rim);
                helloText.Add($"{time:0} ms: the light running round, alone");
                helloText.Add($"the rim, alone: {both} px drawn by both, at most {most} apart");
                pictureText.AppendLine(
                    $"{time:0} ms: the light running round and the rim, each alone: {both} px drawn by both, colours at most {most} apart (of 255)");
            }
            // These times run through the settle, from IntroSettleAt to IntroEaseTo, so the logged
            // top edge shows whether the outline moves during the handover.
            foreach (double time in new[]
            {
                1100.0, IntroSettleAt, 1450.0, 1600.0, 1750.0,
                IntroEaseTo, 2500.0
            })
            {
                PoseIntro(time, IntroKind.Hello, DateTime.Now);
                BitmapSource rim = Only(new UIElement[] { IntroHost, RimHost }, true);
                double edge = TopEdge(rim);
                hello.Add(Middle(rim));
                helloText.Add($"{time:0} ms: the outline as seen, top edge {edge:0}");
                pictureText.AppendLine(
                    $"{time:0} ms: the outline as seen (the light running round {IntroHost.Opacity:0.00} × {IntroTrace.StrokeThickness:0.00} px, " +
                    $"the rim {RimHost.Opacity:0.00} × {RimPath.StrokeThickness:0.00} px): " +
                    $"top edge {edge:0}");
            }
            // After DropIntro only the rim is left, which gives the settled top edge to set
            // against the earlier ones.
            DropIntro();
            BitmapSource settled = Only(new UIElement[] { IntroHost, RimHost }, true);
            hello.Add(Middle(settled));
            helloText.Add($"the rim has taken over: top edge {TopEdge(settled):0}");
            pictureText.AppendLine(
                $"the rim has taken over (the rim {RimHost.Opacity:0.00} × {RimPath.StrokeThickness:0.00} px): " +
                $"top edge {TopEdge(settled):0}");
            SaveSheet(hello, Path.ChangeExtension(path, null) + "-intro-handover.png", true, helloText, 1.0);
            // The text log holds the opacities and stroke widths behind each handover frame, which
            // the sheet captions do not include.
            await File.WriteAllTextAsync(Path.ChangeExtension(path, null) + "-intro-handover.txt", pictureText.ToString());
            _settings.Style = IslandStyle.Notch;
            _settings.SleepWhenIdle = false;
            _vm.ApplyMedia(null);
            // The move sequence starts from an awake notch with no media, so only the motion
            // differs from frame to frame.
            _asleep = _expanded = _mid = _glance = false;
            UpdateMode();
            await Task.Delay(900);

            // The island picked up, put down, sent home, flicked up and
            // brought back.
            var move = new List<BitmapSource>();
            var moveText = new List<string>();
            var steps = new (string what, Action pose, int every, int until)[]
            {
                ("picked up", () => { _away = _lifted = true; ApplyTargets(); ApplyGlowOpacity(); }, 60, 420),
                ("put down", () => { _lifted = false; ApplyTargets(); ApplyGlowOpacity(); }, 60, 300),
                ("home", ComeHome, 60, 360),
                ("flicked up", () => Tuck(new Vector(0, -1800)), 40, 360),
                ("back", () => { _settings.SleepWhenIdle = true; Untuck(); }, 60, 540),
            };
            foreach (var step in steps)
            {
                var (frames, times) = await FilmIntroAsync(step.pose, step.every, step.until);
                move.AddRange(frames);
                moveText.AddRange(times.Select(b => $"{step.what}: {b}"));
            }
            SaveSheet(move, Path.ChangeExtension(path, null) + "-move.png", true, moveText, 1.0);
            // SnapHome puts the island back in its home place after the moves, and the pill style
            // and sleep are restored for normal use.
            SnapHome();
            _settings.Style = IslandStyle.Pill;
            Sleep();
        }
    }
}
