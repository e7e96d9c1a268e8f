using System.Collections.ObjectModel;

namespace CyvaRo.Models
{
    /// <summary>
    /// The observable list of headlines that the view binds to.
    /// </summary>
    public class ObservableCollectionEx<T> : ObservableCollection<T>
    {
    }
}
