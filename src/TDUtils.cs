using System;
using System.Drawing;
using System.Windows.Forms;

public class TDUtils {
    /// <summary>
    /// While set, errors are not shown to the user.
    /// </summary>
    public static bool noShow = false;

    /// <summary>
    /// Shows a failed query in a message box, unless noShow is set or it was already handled.
    /// </summary>
    public static void showError(TDException error) {
        if (noShow || error.handled) return;
        MessageBox.Show(error.Message, error.errorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        error.handled = true;
    }
}

public class FormUtils {
    /// <summary>
    /// Centres the label vertically on the control.
    /// </summary>
    public static void alignLabel(ref Label label, Control control) {
        label.Top = control.Top + (control.Height - label.Height) / 2;
    }

    public static Point setPoint(int x, Point point) {
        return new Point(x, point.Y);
    }

    /// <summary>
    /// Sets the label's text and centres it beside its box.
    /// </summary>
    public static void setBoxLabel(String text, ref Label label, ref TextBox box) {
        label.Text = text;
        alignLabel(ref label, box);
    }

    /// <summary>
    /// Moves the box's left edge to x and keeps its right edge.
    /// </summary>
    public static void shiftBox(int x, ref TextBox box) {
        int right = box.Right;
        box.Left = x;
        box.Width = right - x;
    }
}
