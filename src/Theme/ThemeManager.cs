/*
 * Holds the application-wide light or dark mode and paints WinForms controls with the matching
 * palette. InitializeFromDisk loads the saved mode through ThemeSettingsStore. SetMode switches
 * the mode, optionally saves it, and raises ThemeChanged so subscribers can repaint. ApplyTo
 * colors the given control, styles each descendant by its type, then restyles every MenuStrip and
 * ToolStrip in the tree. The KeepColor tag is checked only in the per-control pass, so a tagged
 * strip is still recolored.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using AutoBak2.Models;

namespace AutoBak2.Theme
{
    public static class ThemeManager
    {
        public static ThemeMode CurrentMode { get; private set; } = ThemeMode.Light;

        public static ThemePalette Palette =>
            CurrentMode == ThemeMode.Dark ? ThemePalette.Dark : ThemePalette.Light;

        public static event EventHandler? ThemeChanged;

        public static void InitializeFromDisk()
        {
            // If the stored mode equals the current one, such as Light at startup, SetMode returns
            // early and ThemeChanged is not raised.
            var mode = ThemeSettingsStore.Load();
            // persist: false, so the loaded mode is not written back to disk.
            SetMode(mode, persist: false);
        }

        public static void SetMode(ThemeMode mode, bool persist)
        {
            // Repeating the current mode returns here, so nothing is saved and ThemeChanged is not
            // raised.
            if (CurrentMode == mode) return;

            CurrentMode = mode;
            // With persist, the mode is saved for the next start; ThemeChanged fires on every change.
            if (persist) ThemeSettingsStore.Save(mode);
            // Sender is null because the class is static.
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void ApplyTo(Control? form)
        {
            if (form is null) return;

            var p = Palette;

            form.BackColor = p.Back;
            form.ForeColor = p.Fore;

            // The tree pass first gives strips the default Back color; the loops below then
            // replace it with SurfaceAlt.
            ApplyToControlTree(form);

            // Menüs/ToolStrips
            foreach (var ms in FindControls<MenuStrip>(form))
                ApplyMenuStrip(ms);

            // MenuStrip derives from ToolStrip, so menu strips are matched again here; both
            // methods set the same values.
            foreach (var ts in FindControls<ToolStrip>(form))
                ApplyToolStrip(ts);
        }

        private static void ApplyToControlTree(Control root)
        {
            var p = Palette;

            foreach (Control c in root.Controls)
            {
                ApplyControl(c, p);

                // Children of a KeepColor control are still visited, so the tag protects only that
                // control itself.
                if (c.HasChildren)
                    ApplyToControlTree(c);
            }
        }

        /// <summary>
        /// The first matching case wins. A null Tag becomes an empty string, and only a Tag whose
        /// text is exactly KeepColor is skipped.
        /// </summary>
        private static void ApplyControl(Control c, ThemePalette p)
        {
            // Manche Controls sollen nicht eingefärbt werden
            if ((c.Tag?.ToString() ?? "") == "KeepColor")
                return;

            switch (c)
            {
                case Panel:
                case GroupBox:
                case SplitContainer:
                    c.BackColor = p.Back;
                    c.ForeColor = p.Fore;
                    break;

                // Must stay above Label: LinkLabel derives from Label and would otherwise never
                // get the accent link colors.
                case LinkLabel ll:
                    ll.BackColor = Color.Transparent;
                    ll.ForeColor = p.Fore;
                    ll.LinkColor = p.Accent;
                    ll.VisitedLinkColor = p.Accent;
                    break;

                case Label lb:
                    lb.BackColor = Color.Transparent;
                    lb.ForeColor = p.Fore;
                    break;

                case TextBox tb:
                    tb.BorderStyle = BorderStyle.FixedSingle;
                    tb.BackColor = p.InputBack;
                    tb.ForeColor = p.InputFore;
                    break;

                case RichTextBox rtb:
                    rtb.BackColor = p.InputBack;
                    rtb.ForeColor = p.InputFore;
                    break;

                case Button b:
                    b.FlatStyle = FlatStyle.Standard;
                    b.BackColor = p.SurfaceAlt;
                    b.ForeColor = p.Fore;
                    break;

                case CheckBox chk:
                    chk.BackColor = Color.Transparent;
                    chk.ForeColor = p.Fore;
                    break;

                case ComboBox cb:
                    cb.BackColor = p.InputBack;
                    cb.ForeColor = p.InputFore;
                    break;

                case DataGridView gv:
                    ApplyGrid(gv, p);
                    break;

                case UserControl uc:
                    uc.BackColor = p.Back;
                    uc.ForeColor = p.Fore;
                    break;

                // Unlisted types, such as RadioButton or ListBox, get the plain Back and Fore
                // pair.
                default:
                    c.BackColor = p.Back;
                    c.ForeColor = p.Fore;
                    break;
            }
        }

        private static void ApplyGrid(DataGridView gv, ThemePalette p)
        {
            gv.BackgroundColor = p.Back;
            gv.GridColor = p.Border;
            // Without this, the header colors below are ignored and the system visual style is
            // drawn instead.
            gv.EnableHeadersVisualStyles = false;

            gv.ColumnHeadersDefaultCellStyle.BackColor = p.SurfaceAlt;
            gv.ColumnHeadersDefaultCellStyle.ForeColor = p.Fore;

            gv.DefaultCellStyle.BackColor = p.Surface;
            gv.DefaultCellStyle.ForeColor = p.Fore;
            gv.DefaultCellStyle.SelectionBackColor = p.Accent;
            gv.DefaultCellStyle.SelectionForeColor = Color.White;

            // Alternating rows use SurfaceAlt over the Surface default, which gives striped rows.
            gv.AlternatingRowsDefaultCellStyle.BackColor = p.SurfaceAlt;
            gv.AlternatingRowsDefaultCellStyle.ForeColor = p.Fore;
        }

        private static void ApplyMenuStrip(MenuStrip ms)
        {
            var p = Palette;

            // Wichtig: sonst ignoriert er Back/Fore oft komplett
            ms.RenderMode = ToolStripRenderMode.System;

            ms.BackColor = p.SurfaceAlt;
            ms.ForeColor = p.Fore;
        }

        private static void ApplyToolStrip(ToolStrip ts)
        {
            var p = Palette;

            ts.RenderMode = ToolStripRenderMode.System;

            ts.BackColor = p.SurfaceAlt;
            ts.ForeColor = p.Fore;
        }

        /// <summary>
        /// Yields each matching control before searching its descendants. The root itself is never
        /// yielded, and evaluation is lazy.
        /// </summary>
        private static IEnumerable<T> FindControls<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t) yield return t;

                if (c.HasChildren)
                    foreach (var x in FindControls<T>(c))
                        yield return x;
            }
        }
    }
}
