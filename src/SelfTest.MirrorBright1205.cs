/*
 * Runs as a coroutine self-test. It first reads the screen with FbAuto and FbVert as found and
 * then with them forced, and then enters a mirror room. There it steps the MirrorRoom statics
 * InGain, Bright and KeyRef through plain, doubled, unreferenced and dimmed settings, reading Key,
 * Seen, Hold and a ScreenProbe value once each setting settles. Every static it changes is saved
 * first and written back in finally blocks, so an early exit or an exception still restores the
 * settings, leaves the room and runs the mirror "clear" command.
 */
using System.Collections;
using PassiveTree.Encounters.Mirror;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Run it over an open world (godmode is on): the tests compare the
        // picture and the readback's state, so enemies would only move both.
        private static IEnumerator MirrorBright1205Step(Player p)
        {
            // Each Read overwrites probe.screen, so every reading is copied into its own local
            // right after its yield.
            ScreenProbe probe = new ScreenProbe();
            ErrStart();
            // acBad is reset here so the closing summary counts only this test's failures.
            acBad = 0;
            yield return ToArena(p);
            p.SetGodMode(true);

            // These three are saved before any change, and the outer finally writes them back.
            float keyRef = MirrorRoom.KeyRef;
            float inGain = MirrorRoom.InGain;
            float bright = MirrorRoom.Bright;
            probe.screen = -1f;
            try
            {
                bool autoOff = FbAuto;
                uint myFb = FbVert;
                yield return W(1f);
                yield return probe.Read();
                float screenWithGrade = probe.screen;

                // For this one reading FbAuto is off and FbVert has all bits set; the saved values
                // go back straight after it, before the mirror is entered.
                FbAuto = false;
                FbVert = 0xFFFFFFFFu;
                yield return W(1f);
                yield return probe.Read();
                float screenNoGrade = probe.screen;
                FbAuto = autoOff;
                FbVert = myFb;
                Line("  this side of the world on the screen: through the render scale "
                     + $"{screenWithGrade:0.000}, straight {screenNoGrade:0.000}");

                Line("  " + MirrorCommand.Run(p, new string[0]));
                yield return IntoMirror(p);
                MirrorRoom m = MirrorRoom.Active;
                Ac(m != null, "stepped through a Looking-Glass");
                // With no room there is nothing to measure, and yield break still runs the outer
                // finally.
                if (m == null)
                    yield break;
                MirrorFight fight = m.GetComponent<MirrorFight>();
                if (fight != null)
                    fight.enabled = false;

                // 1) the readback: the input is measured off the sky
                MirrorRoom.InGain = 1f;
                MirrorRoom.Bright = 1f;
                // InGain 1 and Bright 1 give the plain baseline that every later step compares
                // against.
                yield return WaitSettled(2.5f);
                float keyPlain = MirrorRoom.Key;
                float seenPlain = MirrorRoom.Seen;
                float holdPlain = MirrorRoom.Hold;
                yield return probe.Read();
                float screenPlain = probe.screen;
                Line("  " + MirrorRoom.Report());
                Ac(keyPlain > 0.005f && seenPlain > 0.05f,
                    $"the input is measured off the sky: mean {keyPlain:0.000}, "
                    + $"{seenPlain * 100f:0}% of the screen not sky");

                // 2) the plain frame is not held back
                Ac(holdPlain > 0.99f,
                    $"this machine's frame is not held back: hold x{holdPlain:0.00} (mean "
                    + $"{keyPlain:0.000}, ref {MirrorRoom.KeyRef:0.00})");

                // 3) a day with more light in it reads more -- and is held
                // back to the plain frame's level
                MirrorRoom.InGain = 2f;
                yield return WaitSettled(2f);
                float keyBright = MirrorRoom.Key;
                float holdBright = MirrorRoom.Hold;
                yield return probe.Read();
                float screenBright = probe.screen;

                // and the same input with the reference at zero: not held
                MirrorRoom.KeyRef = 0f;
                yield return WaitSettled(1f);
                yield return probe.Read();
                float screenHi = probe.screen;
                MirrorRoom.KeyRef = keyRef;
                Ac(keyBright > keyPlain * 1.3f,
                    $"a brighter input is measured brighter: {keyPlain:0.000} -> {keyBright:0.000}");
                // With keyPlain 0.20 and KeyRef 0.25 the limit is 0.25 × 1.05 = 0.2625, so a
                // doubled key of 0.40 passes only with hold ×0.65 or less.
                Ac(keyBright * holdBright <= Mathf.Max(keyPlain, MirrorRoom.KeyRef) * 1.05f,
                    $"and held back: x{holdBright:0.00}, its mean as the grade takes it "
                    + $"{keyBright * holdBright:0.000} (the plain frame's {keyPlain:0.000}, ref {MirrorRoom.KeyRef:0.00})");
                // The unheld reading must exceed plain by more than LumClipMax, and the held
                // reading must sit less than half as far from plain; with plain 0.30 and unheld
                // 0.50, held must stay within 0.10 of 0.30.
                Ac(screenHi > screenPlain + LumClipMax
                    && Mathf.Abs(screenBright - screenPlain) < Mathf.Abs(screenHi - screenPlain) * 0.5f,
                    $"on the screen: plain {screenPlain:0.000}, twice as bright held {screenBright:0.000}, unheld {screenHi:0.000}");

                // 4) the dial: roombright 0.5 darkens the far side
                MirrorRoom.InGain = 1f;
                MirrorRoom.Bright = 1 / 2f;
                yield return WaitSettled(1f);
                yield return probe.Read();
                float screenDim = probe.screen;
                // For a plain reading of 0.30 the dimmed one must fall below 0.255.
                Ac(screenDim < screenPlain * 0.85f,
                    $"roombright 0.5 darkens the far side: {screenPlain:0.000} -> {screenDim:0.000}");
                // Bright goes back to 1 so step 5 is compared with the plain frame under the same
                // settings.
                MirrorRoom.Bright = 1f;

                // 5) the far side drawn straight to the screen shows the
                // same picture as through the camera's target
                bool autoOff2 = FbAuto;
                uint myFb2 = FbVert;
                Camera myCam = Utils.GetMainCamera();
                // videoCam is taken before FbAuto and FbVert change, so it describes the target in
                // use during the plain readings; videoFmt is read after the change.
                string videoCam = myCam != null && myCam.targetTexture != null
                    ? myCam.targetTexture.format + " " + myCam.targetTexture.width + "x" + myCam.targetTexture.height
                    : "screen";
                try
                {
                    FbAuto = false;
                    FbVert = 0xFFFFFFFFu;
                    yield return WaitSettled(1.5f);
                    string videoFmt = myCam != null && myCam.targetTexture != null
                        ? myCam.targetTexture.format.ToString() : "screen";
                    float keyVideo = MirrorRoom.Key;
                    float seenVideo = MirrorRoom.Seen;
                    yield return probe.Read();
                    float screenVideo = probe.screen;
                    Line($"  drawn into {videoCam}: input {keyPlain:0.000}, not sky {seenPlain * 100f:0}%, screen {screenPlain:0.000}; "
                         + $"drawn to the {videoFmt}: input {keyVideo:0.000}, not sky {seenVideo * 100f:0}%, screen {screenVideo:0.000}");
                    // The screen reading must be within 0.04 of plain, and the not-sky share
                    // within 0.1, that is ten points.
                    Ac(Mathf.Abs(screenVideo - screenPlain) < 0.04f && Mathf.Abs(seenVideo - seenPlain) < 0.1f,
                        $"the far side is the same drawn straight to the screen: {screenPlain:0.000} / {screenVideo:0.000}");
                }
                finally
                {
                    // This inner finally restores both settings even if step 5 throws.
                    FbAuto = autoOff2;
                    FbVert = myFb2;
                }
            }
            finally
            {
                MirrorRoom.KeyRef = keyRef;
                MirrorRoom.InGain = inGain;
                MirrorRoom.Bright = bright;
                // Leave is called only while a room is still active.
                if (MirrorRoom.Active != null)
                    MirrorRoom.Leave();
                MirrorCommand.Run(p, new string[] { "clear" });
            }
            // The summary reports OK when acBad is zero and the failure count otherwise, followed
            // by ErrStop's result.
            Line("  mirrorbright1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // Gives the room's light readback the time to settle on a new setting (real time, so a
        // paused game still waits).
        private static IEnumerator WaitSettled(float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
        }

        // The picture as drawn: Read takes the finished frame and keeps its mean luminance in screen.
        private sealed class ScreenProbe
        {
            public float screen;

            public IEnumerator Read()
            {
                yield return new WaitForEndOfFrame();
                Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                try
                {
                    Color[] px = shot.GetPixels();
                    float sum = 0f;
                    foreach (Color c in px) sum += .2126f * c.r + .7152f * c.g + .0722f * c.b;
                    screen = px.Length > 0 ? sum / px.Length : -1f;
                }
                finally { UnityEngine.Object.Destroy(shot); }
            }
        }
    }
}
