/*
 * Checks the Json reader through SelfUpdate's private Parse, the Json and MiniJson parsing rules,
 * and the buttons and Esc key of the dialog shown by KeepOld.AskSwitch. The dialog tests run
 * AskSwitch on a separate STA thread, where a WinForms timer finds the open K3Dialog and then
 * clicks or presses a key on it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class JsonDialogTests
{
    // SelfUpdate reads its answer through Json: a "version" that is no number is NaN, which
    // falls through to "build"; the nested {"launcher3k":{...}} form is accepted.
    [Fact]
    public void SelfUpdateAnswerReadsThroughJson()
    {
        // Parse is private and static, so it is called through reflection and its result's fields
        // are read by name.
        MethodInfo parse = typeof(SelfUpdate).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static);
        // The input has a BOM, whitespace around it, a nested launcher3k object, a string "7" as
        // version, 3e5 as size, a padded sha with an escaped C, and escaped slashes in the url.
        object i = parse.Invoke(null, new object[] { "\uFEFF {\"launcher3k\":{\"version\":\"7\",\"build\":12,\"size\":3e5,\"sha256\":\" AB\\u0043 \",\"url\":\"http:\\/\\/127.0.0.1\\/q.exe\"}} " });
        Func<string, object> f = n => i.GetType().GetField(n).GetValue(i);
        // Version comes from build (12) because "7" is a string; size 3e5 becomes 300000, and the
        // sha is trimmed and lowercased to "abc".
        Assert.Equal(12, f("Version"));
        Assert.Equal(300000L, f("Size"));
        Assert.Equal("abc", f("Sha"));
        Assert.Equal("http://127.0.0.1/q.exe", f("Url"));
    }

    [Fact]
    public void JsonParseRules()
    {
        var o = (Dictionary<string, object>)Json.Parse("{\"a\":[1,-2.5E1,{\"t\":\"\\u0e01\\n\\\"\"}],\"b\":true,\"c\":null,\"e\":[]}");
        var a = (object[])Json.Get(o, "a");
        // Json returns every number as a double.
        Assert.Equal(new object[] { 1.0, -25.0 }, new[] { a[0], a[1] });
        Assert.Equal("\u0e01\n\"", Json.Str((Dictionary<string, object>)a[2], "t"));
        Assert.Equal(true, Json.Get(o, "b"));
        Assert.True(o.ContainsKey("c") && Json.Get(o, "c") == null);
        Assert.Empty((object[])Json.Get(o, "e"));
        Assert.Null(Json.Str(o, "b"));                      // not a string
        // Num gives NaN for a missing key and for a value that is not a number, so every
        // comparison on it is false.
        double missing = Json.Num(o, "nope"), notNum = Json.Num(o, "b");
        Assert.False(missing >= 1 || missing < 1 || missing == 0 || notNum > 0 || notNum <= 0);
        // MiniJson returns arrays as List<object>, at the top level and nested.
        Assert.IsType<List<object>>(((Dictionary<string, object>)MiniJson.Parse("{\"r\":[[1,2]]}"))["r"]);
        Assert.IsType<List<object>>(((List<object>)MiniJson.Parse("[[1,2]]"))[0]);
        // A trailing comma, a missing comma, a broken literal, an unclosed string, extra text
        // after the value and empty input must all throw FormatException.
        foreach (string bad in new[] { "{\"a\":1,}", "[1 2]", "{\"a\":tru}", "\"x", "{} x", "" })
            Assert.Throws<FormatException>(() => Json.Parse(bad));
    }

    // Runs KeepOld.AskSwitch on its own UI thread; act gets the open dialog once it shows.
    static bool Switch(Action<K3Dialog> act, out string said)
    {
        // The dialog needs an STA thread with its own message loop. The timer checks every 300 ms
        // for a visible K3Dialog, stops itself, and then runs act once.
        bool r = false; string s = null; Exception err = null;
        var t = new Thread(() =>
        {
            try
            {
                var tm = new System.Windows.Forms.Timer { Interval = 300 };
                tm.Tick += delegate
                {
                    K3Dialog d = null;
                    foreach (Form f in Application.OpenForms) if (f is K3Dialog) d = (K3Dialog)f;
                    if (d == null || !d.Visible) return;
                    tm.Stop();
                    act(d);
                };
                tm.Start();
                r = KeepOld.AskSwitch("C:\\3K-Classic", x => s = x);
                tm.Dispose();
            }
            catch (Exception e) { err = e; }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // The dialog must close within 30 s; an exception on the dialog thread is captured and
        // asserted to be null.
        Assert.True(t.Join(30000), "dialog did not close");
        Assert.Null(err);
        said = s;
        return r;
    }

    [Fact]
    public void DialogGivesTheClickedButtonAndEscCloses()
    {
        string said;
        // The first button is "use the new one" (Yes).
        Assert.True(Switch(d => { foreach (Control c in d.Controls) if (c is Button) { ((Button)c).PerformClick(); break; } }, out said));
        Assert.EndsWith("yes", said);
        // Esc gives EscResult (Cancel): neither Yes nor No, so "closed (= not now)".
        Assert.False(Switch(d =>
        {
            Control c = d.ActiveControl ?? d;
            // 0x100 is WM_KEYDOWN; handing it to PreProcessMessage sends Escape through the
            // dialog's key handling.
            Message m = Message.Create(c.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero);
            c.PreProcessMessage(ref m);
        }, out said));
        Assert.EndsWith("closed (= not now)", said);
    }
}
