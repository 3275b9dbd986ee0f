/*
 * Tests the queue window's seat buttons, the limits Branding.Parse enforces, the trailer
 * Branding.Embed appends to an executable, and the privacy preview and self-closing completion
 * window. The window test depends on order. It deletes any branding.json beside the test binary so
 * Branding.Load falls back to its default seats. It then writes one and expects it to win,
 * deleting it in finally so later tests see the default again. The private TrailerLength is
 * reached by reflection, and the invocation wrapper is unwrapped so exception types can be
 * asserted directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using DormeZo;
using Xunit;

public class StartTests {
    /// <summary>
    /// Walks the control tree depth first and collects the Number of every Button whose Tag is a
    /// Seat, so buttons nested inside panels are found too. The order follows the Controls
    /// collections, and the array assertions rely on it.
    /// </summary>
    static int[] SeatButtons(Control parent) {
        var numbers = new List<int>();
        foreach (Control c in parent.Controls) {
            if (c is Button && c.Tag is Seat) numbers.Add(((Seat)c.Tag).Number);
            numbers.AddRange(SeatButtons(c));
        }
        return numbers.ToArray();
    }

    [Fact]
    public void WindowShowsOneButtonPerSeatAndASideFileWins() {
        Sandbox.Init();
        string side = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "branding.json");
        File.Delete(side);
        // With no side file, the default branding gives four buttons numbered 1 to 4.
        using (var form = new QueueForm(Branding.Load())) Assert.Equal(new[] { 1, 2, 3, 4 }, SeatButtons(form));
        File.WriteAllText(side, "{\"Version\":1,\"Seats\":[{\"Number\":2,\"Name\":\"김 상담\",\"Greeting\":\"안녕하세요\"},{\"Number\":3,\"Name\":\"이 상담\",\"Greeting\":\"\"}]}");
        try {
            // The side file lists only seats 2 and 3, so only those get buttons; an empty greeting
            // is accepted.
            using (var form = new QueueForm(Branding.Load())) Assert.Equal(new[] { 2, 3 }, SeatButtons(form));
        } finally { File.Delete(side); }
    }

    /// <summary>
    /// Builds one seat object as raw JSON text. Greeting and logo are inserted unquoted so callers
    /// can pass null or an already quoted string.
    /// </summary>
    static string SeatJson(int number, string name = "상담원", string greeting = "\"안내\"", string logo = "null") {
        return "{\"Number\":" + number + ",\"Name\":\"" + name + "\",\"Greeting\":" + greeting + ",\"Logo\":" + logo + "}";
    }
    static string Brand(params string[] seats) { return "{\"Version\":1,\"Seats\":[" + string.Join(",", seats) + "]}"; }
    /// <summary>
    /// Saves a 1100 by 10 bitmap as PNG and returns it as a quoted base64 string, giving a logo
    /// that Parse must refuse.
    /// </summary>
    static string WideLogo() {
        using (var b = new Bitmap(1100, 10)) using (var ms = new MemoryStream()) { b.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return "\"" + Convert.ToBase64String(ms.ToArray()) + "\""; }
    }

    /// <summary>
    /// Each case breaks one rule while the rest stays valid: version 2, no seats, five seats, a
    /// repeated number, seat 5, a blank name, a 61-character name, a null greeting, a 601-character
    /// greeting, and the wide logo.
    /// </summary>
    public static IEnumerable<object[]> Refused() {
        yield return new object[] { "{\"Version\":2,\"Seats\":[" + SeatJson(1) + "]}" };
        yield return new object[] { Brand() };
        yield return new object[] { Brand(SeatJson(1), SeatJson(2), SeatJson(3), SeatJson(4), SeatJson(1)) };
        yield return new object[] { Brand(SeatJson(1), SeatJson(1)) };
        yield return new object[] { Brand(SeatJson(5)) };
        yield return new object[] { Brand(SeatJson(1, name: " ")) };
        yield return new object[] { Brand(SeatJson(1, name: new string('가', 61))) };
        yield return new object[] { Brand(SeatJson(1, greeting: "null")) };
        yield return new object[] { Brand(SeatJson(1, greeting: "\"" + new string('가', 601) + "\"")) };
        yield return new object[] { Brand(SeatJson(1, logo: WideLogo())) };
    }
    [Theory, MemberData(nameof(Refused))]
    public void ParseRefusesBrandingOutsideItsLimits(string json) {
        Assert.Throws<InvalidDataException>(() => Branding.Parse(json));
    }

    /// <summary>
    /// Invokes Branding's private static TrailerLength on an open stream and rethrows the inner
    /// exception, so Assert.Throws sees InvalidDataException rather than TargetInvocationException.
    /// </summary>
    static long TrailerLength(string file) {
        using (var s = File.OpenRead(file)) {
            try { return (long)typeof(Branding).GetMethod("TrailerLength", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { s }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }
    [Fact]
    public void EmbedWritesOneTrailerThatTrailerLengthReads() {
        string dir = Sandbox.Scratch(), template = Path.Combine(dir, "DORMEZO.exe"), first = Path.Combine(dir, "a.exe"), second = Path.Combine(dir, "b.exe");
        // A 3000-byte pattern cycling through 0 to 255 carries no trailer, so TrailerLength must
        // report 0 for it.
        var image = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(template, image);
        Assert.Equal(0, TrailerLength(template));
        var brand = Branding.Parse(Brand(SeatJson(1, "첫 상담")));
        brand.Embed(template, first);
        long trailer = TrailerLength(first);
        // The trailer is exactly the bytes Embed appended after the untouched template.
        Assert.Equal(new FileInfo(first).Length - image.Length, trailer);
        // Embedding again from an embedded file replaces the old trailer instead of stacking one.
        Branding.Parse(Brand(SeatJson(2, "둘째 상담"))).Embed(first, second);
        var bytes = File.ReadAllBytes(second);
        Assert.Equal(image, bytes.Take(image.Length).ToArray());
        // The payload starts right after the original image and runs for the trailer length minus
        // 13 bytes. It must parse back to the second seat alone.
        string payload = Encoding.UTF8.GetString(bytes, image.Length, (int)TrailerLength(second) - 13);
        Assert.Equal("둘째 상담", Branding.Parse(payload).Seats.Single().Name);
        // Using the same file as both source and destination is refused with IOException.
        Assert.Throws<IOException>(() => brand.Embed(first, first));
        // A length reaching before the start of the file is refused, not ignored.
        var damaged = bytes.ToList(); damaged.RemoveRange(0, image.Length + 10);
        File.WriteAllBytes(template, damaged.ToArray());
        Assert.Throws<InvalidDataException>(() => TrailerLength(template));
    }

    [Fact]
    public void PreviewPaintsTheNoticeAndCompletionClosesItself() {
        // Preview hosts a PrivacyCanvas as its first control, and one DrawToBitmap call must paint
        // it exactly once.
        using (var preview = PrivacyPresentation.Preview()) {
            var canvas = (PrivacyCanvas)preview.Controls[0];
            using (var shot = new Bitmap(canvas.Width, canvas.Height)) {
                canvas.DrawToBitmap(shot, new Rectangle(Point.Empty, canvas.Size));
                Assert.Equal(1, canvas.PaintCount);
                // The pixel at (2, 2) must match the page background colour.
                Assert.Equal(VisualTheme.Page.ToArgb(), shot.GetPixel(2, 2).ToArgb());
                // The heading band of the white panel holds dark text.
                int y = canvas.Height * 420 / 780, ink = 0;
                for (int x = 0; x < canvas.Width; x++) if (shot.GetPixel(x, y).GetBrightness() < 0.5f) ink++;
                Assert.True(ink > 10, "no notice text on the canvas");
            }
        }
        var form = new CompletionForm();
        bool stuck = false;
        // The watchdog starts on Shown and, after 15 seconds, flags the form as stuck and closes
        // it. This keeps Application.Run, which blocks until the form closes, from hanging the
        // test.
        var watchdog = new Timer { Interval = 15000 };
        watchdog.Tick += delegate { stuck = true; form.Close(); };
        form.Shown += delegate { watchdog.Start(); };
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Application.Run(form);
        watchdog.Dispose();
        Assert.False(stuck, "the completion window did not close itself");
        // The form must close on its own between 4 and 8 seconds after Run starts.
        Assert.InRange(clock.Elapsed.TotalSeconds, 4, 8);
    }
}
