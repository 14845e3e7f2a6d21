/*
 * Models one node of a folder tree: display name, item count, entry id, source file, folder type
 * and icon, with child nodes held in an observable collection. Both full constructors look up the
 * icon geometry by name in the application resources. Checking or unchecking a node pushes the new
 * value down to its children, whose own change handlers carry the cascade further.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace PrineRio.Models
{
    public partial class TreeNode : ObservableObject
    {
        public ObservableCollection<TreeNode> Nodes { get; set; }
        public StreamGeometry Icon { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        public string EntryIdString { get; set; }
        public string File { get; set; }
        public string FolderType { get; set; }
        /// <summary>
        /// Root status is inferred only from the icon name; the parameterless constructor leaves
        /// IconName null, so nodes built with it are never roots.
        /// </summary>
        public bool IsRootNode => IconName == "PersonMailRegular";
        public string IconName { get; private set; }
        public bool IsIconVisible { get; set; }
        public bool IsCountVisible { get; set; }
        public string FullPath { get; set; } = string.Empty;

        [ObservableProperty]
        public bool isChecked;
        /// <summary>
        /// The generated setter calls this only when the value actually changes, so a child that
        /// already holds the new value does not pass it on to its own children.
        /// </summary>
        partial void OnIsCheckedChanged(bool value)
        {
            foreach (var node in Nodes)
            {
                node.IsChecked = value;
            }
        }

        public TreeNode()
        {
            Name = "";
            File = "";
            EntryIdString = "";
            Nodes = new ObservableCollection<TreeNode>();
        }

        public TreeNode(string name, string file, string entryIdString, int count, string iconName = "FolderRegular", bool isIconVisible = true, bool isCountVisible = true, string folderType = "")
        {
            Name = name;
            File = file;
            EntryIdString = entryIdString;
            Count = count;
            Nodes = new ObservableCollection<TreeNode>();
            FolderType = folderType;
            IsIconVisible = isIconVisible;
            IsCountVisible = isCountVisible;
            IconName = iconName;
            // Needs Application.Current; a found resource that is not a StreamGeometry makes the
            // cast throw, while a missing one leaves Icon null.
            if (Application.Current.TryFindResource(iconName, out var icon))
            {
                Icon = (StreamGeometry)icon;
            }
        }

        public TreeNode(string name, string file, string entryIdString, int count, ObservableCollection<TreeNode> subNodes, string iconName = "FolderRegular", bool isIconVisible = true, bool isCountVisible = true)
        {
            Name = name;
            File = file;
            EntryIdString = entryIdString;
            Count = count;
            // Adopts the caller's collection instance itself, so later changes to that collection
            // show up in Nodes.
            Nodes = subNodes;
            FolderType = "";
            IsIconVisible = isIconVisible;
            IsCountVisible = isCountVisible;
            IconName = iconName;
            if (Application.Current.TryFindResource(iconName, out var icon))
            {
                Icon = (StreamGeometry)icon;
            }
        }
    }
}
