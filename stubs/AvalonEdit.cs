// Stand-in for ICSharpCode.AvalonEdit (a WPF text editor control), which no registry here serves.
// A plain editable text box with the members the program uses; no highlighting, no line numbers.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : TextBox
    {
        public TextEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Document = new TextDocument(this);
        }

        public TextDocument Document { get; }

        /// <summary>
        /// Only stored: the text is never coloured, whereas AvalonEdit highlights it by this
        /// definition.
        /// </summary>
        public Highlighting.IHighlightingDefinition SyntaxHighlighting { get; set; }

        /// <summary>
        /// Only stored: no line-number margin appears, unlike AvalonEdit.
        /// </summary>
        public bool ShowLineNumbers { get; set; }

        public bool WordWrap
        {
            get => TextWrapping == TextWrapping.Wrap;
            set => TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
        }

        public int CaretOffset
        {
            get => CaretIndex;
            set => CaretIndex = value;
        }
    }

    public class TextDocument
    {
        private readonly TextBox _tekst;

        internal TextDocument(TextBox tekst)
        {
            _tekst = tekst;
            UndoStack = new UndoStack(tekst);
        }

        public UndoStack UndoStack { get; }

        public void Insert(int offset, string text)
        {
            _tekst.Text = _tekst.Text.Insert(offset, text ?? "");
            _tekst.CaretIndex = offset + (text ?? "").Length;
        }
    }

    public class UndoStack
    {
        private readonly TextBox _tekst;

        internal UndoStack(TextBox tekst) { _tekst = tekst; }

        public void ClearAll()
        {
            // Wylaczenie i ponowne wlaczenie cofania czysci historie zmian pola tekstowego.
            int limit = _tekst.UndoLimit;
            _tekst.UndoLimit = 0;
            _tekst.UndoLimit = limit;
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    [TypeConverter(typeof(HighlightingDefinitionConverter))]
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    internal class HighlightingDefinition : IHighlightingDefinition
    {
        public string Name { get; set; }
    }

    public class HighlightingDefinitionConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        /// <summary>
        /// A string yields a definition holding just that name, while AvalonEdit's converter looks
        /// the name up among its registered highlightings.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            => value is string s ? new HighlightingDefinition { Name = s } : base.ConvertFrom(context, culture, value);
    }
}
