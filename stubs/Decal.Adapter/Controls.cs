// Stand-in for the game client's plugin framework: the view's controls. Each Raise, Click and
// Choose method is what the player does in the view.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Decal.Adapter.Wrappers
{
    public abstract class ControlWrapper
    {
        public string Name { get; private set; }
        protected string Label { get; private set; }

        internal static ControlWrapper FromView(XmlElement element)
        {
            string progid = element.GetAttribute("progid");
            ControlWrapper control;
            switch (progid.Substring(progid.LastIndexOf('.') + 1))
            {
                case "PushButton": control = new ButtonWrapper(); break;
                case "Edit": control = new TextBoxWrapper(); break;
                case "Choice": control = new ChoiceWrapper(); break;
                case "Checkbox": control = new CheckBoxWrapper(); break;
                case "List": control = new ListWrapper(element.SelectNodes("column")); break;
                default: throw new NotSupportedException("Unknown control " + progid);
            }
            control.Name = element.GetAttribute("name");
            control.Label = element.GetAttribute("text");
            return control;
        }
    }

    public class ButtonWrapper : ControlWrapper
    {
        /// <summary>
        /// The plugin's click handlers take ControlEventArgs with System.Windows.Forms in scope,
        /// so the button hands on that type.
        /// </summary>
        public event EventHandler<System.Windows.Forms.ControlEventArgs> Click;

        public void RaiseClick()
        {
            Click?.Invoke(this, new System.Windows.Forms.ControlEventArgs(null));
        }

        public override string ToString() { return "[" + Label + "]"; }
    }

    public class TextBoxWrapper : ControlWrapper
    {
        public string Text { get; set; } = "";

        public override string ToString() { return "\"" + Text + "\""; }
    }

    public class CheckBoxWrapper : ControlWrapper
    {
        bool isChecked;
        public event EventHandler<CheckBoxChangeEventArgs> Change;

        /// <summary>A change raises Change, whether the player or the plugin makes it.</summary>
        public bool Checked
        {
            get { return isChecked; }
            set
            {
                if (value != isChecked)
                {
                    isChecked = value;
                    Change?.Invoke(this, new CheckBoxChangeEventArgs());
                }
            }
        }

        public void Click()
        {
            Checked = !Checked;
        }

        public override string ToString() { return (Checked ? "[x] " : "[ ] ") + Label; }
    }

    public class ChoiceWrapper : ControlWrapper
    {
        readonly List<string> texts = new List<string>();
        readonly List<object> data = new List<object>();
        int selected = -1;
        public event EventHandler<IndexChangeEventArgs> Change;

        public int Count { get { return texts.Count; } }
        public IList<string> Text { get { return texts.AsReadOnly(); } }
        public IList<object> Data { get { return data.AsReadOnly(); } }

        /// <summary>-1 when nothing is chosen; an index with no item chooses nothing.</summary>
        public int Selected
        {
            get { return selected; }
            set { selected = (value >= 0 && value < Count) ? value : -1; }
        }

        public void Add(string text, object value)
        {
            texts.Add(text);
            data.Add(value);
        }

        public void Remove(int index)
        {
            texts.RemoveAt(index);
            data.RemoveAt(index);
            if (selected == index)
            {
                selected = -1;
            }
            else if (selected > index)
            {
                selected--;
            }
        }

        public void Clear()
        {
            texts.Clear();
            data.Clear();
            selected = -1;
        }

        public void Choose(int index)
        {
            Selected = index;
            Change?.Invoke(this, new IndexChangeEventArgs(selected));
        }

        public override string ToString()
        {
            string[] items = new string[Count];
            for (int i = 0; i < Count; i++)
            {
                items[i] = (i == selected ? "*" : "") + texts[i];
            }
            return "{" + string.Join(", ", items) + "}";
        }
    }

    public class ListWrapper : ControlWrapper
    {
        readonly List<ListRow> rows = new List<ListRow>();
        readonly bool[] checkColumns;
        public event EventHandler<ListSelectEventArgs> Selected;

        internal ListWrapper(XmlNodeList columns)
        {
            checkColumns = new bool[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                checkColumns[i] = ((XmlElement)columns[i]).GetAttribute("progid").EndsWith("CheckColumn");
            }
        }

        public int RowCount { get { return rows.Count; } }
        public ListRow this[int row] { get { return rows[row]; } }

        public ListRow Add()
        {
            ListRow row = new ListRow(checkColumns);
            rows.Add(row);
            return row;
        }

        public void Clear()
        {
            rows.Clear();
        }

        /// <summary>The player clicks a cell: a check cell toggles, then Selected is raised.</summary>
        public void Click(int row, int column)
        {
            if (checkColumns[column])
            {
                rows[row][column][0] = !(bool)rows[row][column][0];
            }
            Selected?.Invoke(this, new ListSelectEventArgs(row, column));
        }

        public override string ToString()
        {
            return "{" + string.Join("; ", rows.ConvertAll(r => r.ToString())) + "}";
        }
    }

    public class ListRow
    {
        readonly ListColumn[] columns;

        internal ListRow(bool[] checkColumns)
        {
            columns = Array.ConvertAll(checkColumns, check => new ListColumn(check ? (object)false : ""));
        }

        public ListColumn this[int column] { get { return columns[column]; } }

        public override string ToString()
        {
            return string.Join(" | ", Array.ConvertAll(columns, c => c[0].ToString()));
        }
    }

    public class ListColumn
    {
        readonly object[] values;

        internal ListColumn(object value) { values = new object[] { value }; }

        public object this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }
    }
}
