using System.ComponentModel;

namespace QuaraTix
{
    /// <summary>
    /// The list the server keeps its pipes in; OnChange reports that one item changed.
    /// </summary>
    public class SyncList<T> : BindingList<T>
    {
        public void OnChange(T item)
        {
            int index = IndexOf(item);
            if (index >= 0)
                ResetItem(index);
        }
    }
}
