/*
 * Wraps a catalog item for a checkbox list, exposing its Title, Category and Text for binding.
 * Picked starts from the item's own value and raises PropertyChanged only on real changes.
 */
using System.ComponentModel;
using CalleVia.Accounts;

namespace CalleVia.UI;

// A stock item being checked off; the checkbox binds Picked (true = marcado).
public sealed class CatalogStockRow : INotifyPropertyChanged
{
    private bool _picked;

    public CatalogStockRow(CatalogItemInfo item)
    {
        _picked = item.Picked;
        Item = item;
    }

    public CatalogItemInfo Item { get; }
    public string Title => Item.Title;
    public string Category => Item.Category;
    public string Text => Item.Text;

    public bool Picked
    {
        get => _picked;
        set
        {
            if (_picked == value) return;
            // Only the row's flag changes here; nothing is written back to Item.
            _picked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Picked)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
