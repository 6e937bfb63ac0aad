using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace BelsaLor.App;

static class Ui
{
    /// <summary>Localize a source string for display: provider wording first, then brand.</summary>
    public static string T(string s) => Product.Current.Brand(FeedProvider.Current.Reword(s));

    /// <summary>Translate a control's constant user-facing text in place (each control is visited once).</summary>
    public static void Apply(DependencyObject root)
    {
        // The title is a property of the window itself, not a logical child, so Walk would never
        // reach it.
        if (root is Window w && !string.IsNullOrEmpty(w.Title))
        {
            w.Title = T(w.Title);
        }
        Walk(root);
    }

    private static void Walk(DependencyObject node)
    {
        foreach (object child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is not DependencyObject d)
            {
                continue;
            }

            switch (d)
            {
                // Text with several inlines or non-Run content would lose its formatting if
                // reassigned as plain text.
                case TextBlock tb when tb.Text.Length > 0
                    && tb.Inlines.Count == 1 && tb.Inlines.FirstInline is Run
                    // Data-bound text must stay bound — a static substitution would freeze it.
                    && !BindingOperations.IsDataBound(tb, TextBlock.TextProperty):
                    tb.Text = T(tb.Text);
                    break;

                // Checked before ContentControl because HeaderedContentControl derives from it;
                // only a constant string header is translated.
                case HeaderedContentControl { Header: string hs } hcc
                    when !BindingOperations.IsDataBound(hcc, HeaderedContentControl.HeaderProperty):
                    hcc.Header = T(hs);
                    break;

                // Only constant string content is replaced; element content is reached by the
                // recursive walk instead, and bound content stays bound.
                case ContentControl { Content: string cs } cc
                    when !BindingOperations.IsDataBound(cc, ContentControl.ContentProperty):
                    cc.Content = T(cs);
                    break;
            }

            // Tooltips are handled apart from the switch so any element kind gets them translated.
            if (d is FrameworkElement { ToolTip: string tip } fe
                && !BindingOperations.IsDataBound(fe, FrameworkElement.ToolTipProperty))
            {
                fe.ToolTip = T(tip);
            }

            Walk(d);
        }
    }
}
