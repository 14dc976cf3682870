/*
 * Builds the right-click menu for a selection of dock items. The selection is narrowed step by
 * step: the items Items.IsReal accepts, those that Items.Exists finds, the non-folders among them,
 * and those kept on the dock. Each part of the menu appears only when its list is non-empty. Every
 * entry goes through one local helper, which runs the action, then the caller's AfterChange, and
 * then rebuilds the dock.
 */
namespace ElveFen;

// The context menu for items on the dock, in a group or in the columns.
static class Menus
{
    /// <summary>
    /// With GroupId set, the items are shown inside that group. That swaps Keep in Dock and New
    /// Group for Remove from Group, and leaves out Add Separator.
    /// </summary>
    public sealed class Context
    {
        public string? GroupId;
        public Control? Owner;
        public Action? AfterChange;
    }

    public static ContextMenuStrip ForItems(DockForm dock, List<string> items, Context ctx)
    {
        var m = Look.Menu();
        // Dialogs opened from the menu are parented to Owner, or to the dock when no owner is
        // given.
        var owner = ctx.Owner ?? dock;
        var real = items.Where(Items.IsReal).ToList();
        var there = real.Where(Items.Exists).ToList();
        var files = there.Where(p => !Items.IsFolder(p)).ToList();
        // The match ignores case. When kept.Count equals items.Count, every item in the selection
        // is on the dock.
        var kept = items.Where(p => Store.Kept.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
        ToolStripMenuItem add(ToolStripItemCollection to, string text, Action go, bool check = false)
        {
            // Parent entries such as Open With and Tags pass an empty action, so a click on them
            // only runs AfterChange and the rebuild.
            var item = Look.Item(text, () => { go(); ctx.AfterChange?.Invoke(); dock.Rebuild(); }, check);
            to.Add(item);
            return item;
        }

        if (there.Count > 0)
        {
            add(m.Items, L.T("Open"), () => there.ForEach(Shell.Open));
            // Open With appears only for a selection of exactly one existing file that Items.IsApp
            // rejects.
            if (files.Count == 1 && there.Count == 1 && !Items.IsApp(files[0]))
            {
                var with = add(m.Items, L.T("Open With"), () => { });
                foreach (var (name, exe) in Shell.OpenWithApps(files[0])) add(with.DropDownItems, name, () => Shell.OpenWithApp(exe, files));
                // The separator is added only when some apps were listed, so Other… never sits
                // under a lone separator.
                if (with.DropDownItems.Count > 0) with.DropDownItems.Add(new ToolStripSeparator());
                // The shell's own chooser is parented to the owner's window handle.
                add(with.DropDownItems, L.T("Other…"), () => Shell.OpenWith(owner.Handle, files[0]));
            }
            if (files.Count > 0) add(m.Items, L.T("Quick Look"), () => QuickLook.Show(dock, files));
            add(m.Items, L.T("Show in File Explorer"), () => Shell.Reveal(there));
            if (files.Count > 0) m.Items.Add(Share.Menu(dock, files));
            m.Items.Add(new ToolStripSeparator());
        }
        if (real.Count > 0)
        {
            var tags = add(m.Items, L.T("Tags"), () => { });
            foreach (var tag in Tags.Known())
            {
                // The tag shows checked only when every real item already has it, and clicking it
                // hands all of them to Tags.Toggle.
                var t = add(tags.DropDownItems, L.T(tag), () => Tags.Toggle(real, tag), real.All(p => Tags.Of(p).Contains(tag, StringComparer.OrdinalIgnoreCase)));
                // This draws a 12×12 swatch with a 10-pixel circle in the tag's colour, once per
                // tag while the menu is built. The Graphics and the brush are disposed at the end
                // of each pass.
                t.Image = new Bitmap(12, 12);
                using var g = Graphics.FromImage(t.Image);
                using var b = new SolidBrush(Tags.Colours[Tags.ColourOf(tag)]);
                g.FillEllipse(b, 1, 1, 10, 10);
            }
            tags.DropDownItems.Add(new ToolStripSeparator());
            add(tags.DropDownItems, L.T("New Tag…"), () =>
            {
                var (name, colour) = Ask.Tag(owner);
                if (name != null) Tags.New(real, name, colour);
            });
            add(tags.DropDownItems, L.T("Clear"), () => Tags.Clear(real));
            if (there.Count > 0) add(m.Items, L.T("Copy"), () => Shell.CopyFiles(there));
            add(m.Items, L.T("Copy Path"), () => Shell.CopyText(string.Join("\r\n", real)));
            m.Items.Add(new ToolStripSeparator());
        }
        // A mixed selection, with some items not kept, gets Keep in Dock for all its real items
        // instead of Remove.
        if (kept.Count == items.Count) add(m.Items, L.T("Remove from Dock"), () => kept.ForEach(Store.Remove));
        else if (real.Count > 0) add(m.Items, L.T("Keep in Dock"), () => Store.Append(real));
        if (ctx.GroupId is { } gid) add(m.Items, L.T("Remove from Group"), () => real.ForEach(p => Groups.RemoveItem(gid, p)));
        else if (real.Count > 0)
            add(m.Items, L.T("New Group from Items…"), () =>
            {
                // A cancelled prompt or an empty name leaves everything unchanged.
                if (Ask.Text(owner, L.T("New Group"), L.T("Group name"), L.T("New Group")) is not { Length: > 0 } name) return;
                // The dock entry for the new group is "group:" followed by whatever Groups.Create
                // returns.
                var group = "group:" + Groups.Create(name, real);
                // When some items were kept, the first kept one and the group entry go to
                // Store.Replace. Otherwise the group entry is appended.
                if (kept.Count > 0) Store.Replace(kept[0], [group]);
                else Store.Append([group]);
            });
        // Store.AddSeparator is given the last kept item in the selection.
        if (ctx.GroupId == null && kept.Count > 0) add(m.Items, L.T("Add Separator"), () => Store.AddSeparator(kept[^1]));
        return m;
    }
}
