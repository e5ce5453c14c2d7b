/*
 * Pairs display text with a value for list controls; ToString returns Text, which WPF and WinForms
 * lists show by default, and ListboxItem only reuses this.
 */
namespace fenriFen
{
    /// <summary>
    /// 下拉框项：显示文本 + 值
    /// </summary>
    public class ComboxItem
    {
        public string Text { get; set; }

        public string Value { get; set; }

        public ComboxItem(string text, string value)
        {
            Text = text;
            Value = value;
        }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// 列表框项：显示文本 + 值（同下拉框项）
    /// </summary>
    public class ListboxItem : ComboxItem
    {
        public ListboxItem(string text, string value) : base(text, value)
        {
        }
    }
}
