/*
 * One folder of the favorites tree with its subfolders, as FavoritesView builds and binds it.
 */
using System.Collections.ObjectModel;
using JalviNex.Models;

namespace JalviNex.Views;

public sealed class FavoriteFolderNode
{
    public required FavoriteFolder Folder { get; init; }
    public ObservableCollection<FavoriteFolderNode> Children { get; } = new();
}
