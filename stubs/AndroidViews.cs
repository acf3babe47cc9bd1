// Stand-in for Android's views (Android.Views, Android.Widget, Android.Graphics.Drawables):
// views with visibility, enabled state, focus and a vertical position, and the few widgets the
// form's screen is made of.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics.Drawables;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public class View
    {
        /// <summary>
        /// Every child gets this fixed height, unlike Android, which measures each view.
        /// </summary>
        public const int Height = 48;

        public Context Context { get; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public bool IsFocused { get; private set; }
        /// <summary>Top edge within the parent, set by the layout.</summary>
        public int Top { get; internal set; }

        public View(Context context) { Context = context; }

        /// <summary>
        /// Checks only this view's own visibility and enabled state and takes focus from no other
        /// view, unlike Android, where one view per window holds focus.
        /// </summary>
        public bool RequestFocus() => IsFocused = Visibility == ViewStates.Visible && Enabled;
    }

    public class Window
    {
        public Drawable Background { get; private set; }
        public void SetBackgroundDrawable(Drawable drawable) => Background = drawable;
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        public string Text { get; set; }
        public TextView(Context context) : base(context) { }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class Button : TextView
    {
        public event EventHandler Click;
        public Button(Context context) : base(context) { }
        public bool PerformClick() { Click?.Invoke(this, EventArgs.Empty); return Click != null; }
    }

    public class ProgressBar : View
    {
        public bool Indeterminate { get; set; }
        public ProgressBar(Context context) : base(context) { }
    }

    /// <summary>Lays its children out one below the other.</summary>
    public class LinearLayout : View
    {
        public readonly List<View> Children = new List<View>();
        public LinearLayout(Context context) : base(context) { }

        public void AddView(View child)
        {
            child.Top = Children.Count * Height;
            Children.Add(child);
        }

        public void RemoveAllViews() => Children.Clear();
    }

    public class ScrollView : View
    {
        public int ScrollY { get; private set; }
        public ScrollView(Context context) : base(context) { }
        /// <summary>
        /// Ignores x and does not clamp y, unlike Android's ScrollView, which clamps to its child's
        /// bounds.
        /// </summary>
        public void ScrollTo(int x, int y) => ScrollY = y;
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable { }

    public class ColorDrawable : Drawable
    {
        public Color Color { get; }
        public ColorDrawable(Color color) { Color = color; }
    }
}
