/*
 * Lists the projects stored in engine.Settings.Projects and lets the user add a Git folder or
 * remove one, with a note on which reference packs are installed. Every change edits that settings
 * list in place, and then Save writes the settings and rebuilds the ListView, so the rows always
 * mirror the in-memory list. Adding a project checks for a .git entry and for duplicates, then
 * offers the installed packs one at a time for association. Changed tells the caller that at least
 * one save succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PCHealthCheck.Core;

namespace PCHealthCheck.App
{
    sealed class ProjectsForm : DialogBase
    {
        readonly Engine engine;
        readonly ListView list;
        readonly Button remove;
        /// <summary>
        /// Set only after a successful save, and never reset, so it stays true even if a later save
        /// fails.
        /// </summary>
        public bool Changed { get; private set; }

        public ProjectsForm(Engine engine) : base("Projects", 860, 520)
        {
            this.engine = engine;
            var intro = new Label
            {
                Dock = DockStyle.Top,
                Height = 78,
                Padding = new Padding(16, 12, 16, 0),
                ForeColor = Theme.Muted,
                Text = "Add the main Git folder of a project you develop on this PC. Its other working copies " +
                       "are found through Git, so development processes can be attributed to them. If a project pack " +
                       "is installed for it, its launcher files are also compared with the pack's reference. Removing " +
                       "a project here only takes it off this list; nothing on disk is touched."
            };
            list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                                  MultiSelect = false, BorderStyle = BorderStyle.FixedSingle };
            list.Columns.Add("Project", 170);
            list.Columns.Add("Main folder", 430);
            list.Columns.Add("Project pack", 210);
            var frame = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 16, 8) };
            frame.Controls.Add(list);

            var packInfo = new Label
            {
                Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(16, 6, 16, 0),
                ForeColor = Theme.Muted, Font = Theme.Small, Text = PackSummary()
            };
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(12, 10, 12, 8), BackColor = Theme.Card
            };
            var close = Theme.MakeButton("Close", true);
            remove = Theme.MakeButton("Remove from list", false);
            var add = Theme.MakeButton("Add project...", false);
            footer.Controls.AddRange(new Control[] { close, remove, add });
            Controls.Add(frame);
            Controls.Add(packInfo);
            Controls.Add(intro);
            Controls.Add(footer);

            close.Click += (s, e) => Close();
            add.Click += (s, e) => AddProject();
            remove.Click += (s, e) => RemoveSelected();
            // Removal is possible only while a row is selected.
            list.SelectedIndexChanged += (s, e) => remove.Enabled = list.SelectedItems.Count > 0;
            Fill();
        }

        /// <summary>
        /// Loads the store afresh on each call and lists each pack as its id and version, for
        /// example "a (v1), b (v2)", then adds the keys of any entries that failed to load.
        /// </summary>
        string PackSummary()
        {
            ReferenceStore store = ReferenceStore.Load(engine.Paths.ReferencesDir);
            string text = store.Packs.Count == 0
                ? "No project packs are installed. Projects work without one; only the launcher comparison needs a pack."
                : "Installed project packs: " + string.Join(", ",
                    store.Packs.Select(p => p.Id + " (v" + p.Version + ")")) + ".";
            if (store.Problems.Count > 0)
            {
                text += " Could not be loaded: " + string.Join(", ", store.Problems.Select(p => p.Key)) + ".";
            }
            return text + " Packs live in " + PathUtil.Friendly(engine.Paths.ReferencesDir) + ".";
        }

        void Fill()
        {
            list.Items.Clear();
            foreach (ProjectSetting project in engine.Settings.Projects)
            {
                // The row's Tag holds the ProjectSetting object itself, so RemoveSelected can take
                // out that exact entry without looking it up by name or path.
                var item = new ListViewItem(project.Name) { Tag = project };
                item.SubItems.Add(project.MainPath);
                item.SubItems.Add(string.IsNullOrEmpty(project.ReferenceId) ? "(none)" : project.ReferenceId);
                list.Items.Add(item);
            }
            // After a rebuild no row is selected, so the button is disabled to match.
            remove.Enabled = false;
        }

        /// <summary>
        /// Fill runs even when saving fails, so the list then shows the in-memory change that is
        /// not on disk, and Changed keeps its previous value.
        /// </summary>
        void Save()
        {
            try
            {
                engine.Settings.Save(engine.Paths);
                Changed = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The settings could not be saved: " + ex.Message, "PC Health Check",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            Fill();
        }

        void AddProject()
        {
            string folder;
            using (var dialog = new FolderBrowserDialog
            {
                Description = "Choose the main Git folder of the project",
                ShowNewFolderButton = false
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // Normalize may return null, and that is treated below the same as a folder with
                // no Git entry.
                folder = PathUtil.Normalize(dialog.SelectedPath);
            }
            // .git is accepted as either a directory or a file, because Git working copies such as
            // linked worktrees hold a .git file that points to the repository.
            if (folder == null || (!System.IO.Directory.Exists(System.IO.Path.Combine(folder, ".git")) &&
                                   !System.IO.File.Exists(System.IO.Path.Combine(folder, ".git"))))
            {
                MessageBox.Show(this, "That folder is not a Git working copy (it has no .git entry). Choose the project's main folder.",
                                "PC Health Check", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Duplicates are detected with PathUtil.Same rather than plain string equality, so two
            // spellings of the same folder are rejected.
            if (engine.Settings.Projects.Any(p => PathUtil.Same(p.MainPath, folder)))
            {
                MessageBox.Show(this, "That folder is already on the list.", "PC Health Check",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Each installed pack is asked about in turn, with No as the default button, and the
            // first Yes wins; if every answer is No, or there are no packs, packId stays null and
            // the row shows "(none)".
            ReferenceStore store = ReferenceStore.Load(engine.Paths.ReferencesDir);
            string packId = null;
            foreach (CleanupReference pack in store.Packs)
            {
                DialogResult answer = MessageBox.Show(this,
                    "Compare this project's launcher files with the project pack \"" + pack.Id + "\"?\r\n\r\n" +
                    pack.Title + "\r\n\r\nChoose No if this pack was made for a different project.",
                    "PC Health Check", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (answer == DialogResult.Yes)
                {
                    packId = pack.Id;
                    break;
                }
            }

            // The display name is the last path segment; for example, a folder ending in
            // \Repos\Widget is named "Widget".
            engine.Settings.Projects.Add(new ProjectSetting
            {
                Name = System.IO.Path.GetFileName(folder),
                MainPath = folder,
                ReferenceId = packId
            });
            Save();
        }

        void RemoveSelected()
        {
            if (list.SelectedItems.Count == 0)
            {
                return;
            }
            // Removes by reference the object stored in the row's Tag, so it matches the entry
            // that Fill created the row from.
            engine.Settings.Projects.Remove((ProjectSetting)list.SelectedItems[0].Tag);
            Save();
        }
    }
}
