// Stand-in for MenuAPI, FiveM's in-game menu library: menus of items, and the player's pick of one
// (Host.Pick) raises the menu's OnItemSelect.
using System;
using System.Collections.Generic;

namespace MenuAPI
{
    public class MenuItem
    {
        public MenuItem(string text) { Text = text; }
        public string Text { get; }
    }

    public class Menu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();
        public Menu(string name, string subtitle) { Name = name; }
        public string Name { get; }
        public event Action<Menu, MenuItem, int> OnItemSelect;
        public void AddMenuItem(MenuItem item) => Items.Add(item);
        internal void Select(MenuItem item) => OnItemSelect?.Invoke(this, item, Items.IndexOf(item));
    }

    public static class MenuController
    {
        internal static readonly List<Menu> Menus = new List<Menu>();
        public static void AddMenu(Menu menu) => Menus.Add(menu);
    }
}
