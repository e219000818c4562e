using System.Collections.Generic;

// A menu built from data values.

/// <summary>
/// 动态菜单项
/// </summary>
public class DynamicMenu
{
    public string Name;
    public List<DynamicMenu> SubMenus;
}
