/*
 * A WPF dialog that reads the game's R2.cfg settings into controls, lets the user edit them and
 * writes the edited values back. The constructor loads the file into the shared _cfg instance, and
 * BtnSave_Click later writes through that same instance, so keys the dialog does not show are left
 * to R2CfgPatch. Combo boxes hold ComboBoxItem entries whose Tag carries the stored value;
 * resolution tags pack width, height and bit depth as "w|h|bit". Picking a quality preset
 * overwrites the detail combos and several checkboxes at once.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Launcher
{
    public partial class SettingsWindow : Window
    {
        private readonly string _cfgPath;
        /// <summary>
        /// Starts empty and is replaced by the parsed file in LoadCfgToUi; if the file was missing
        /// at load time it stays empty.
        /// </summary>
        private R2CfgPatch _cfg = new();

        public SettingsWindow(string cfgPath)
        {
            InitializeComponent();
            _cfgPath = cfgPath;
            // Must run after InitializeComponent, because it fills the named controls that the
            // XAML creates.
            LoadCfgToUi();
        }

        private void WindowDrag(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void LoadCfgToUi()
        {
            // With no file, the controls keep their XAML defaults and only the status text
            // changes.
            if (!File.Exists(_cfgPath))
            {
                TxtStatus.Text = "R2.cfg not found.";
                return;
            }

            _cfg = R2CfgPatch.Load(_cfgPath);

            // The second argument is the default handed to GetInt, so a cfg without width or
            // height is matched as 1200x800 at 32 bits.
            int width = _cfg.GetInt("width", 1200);
            int height = _cfg.GetInt("height", 800);
            int bit = _cfg.GetInt("bit", 32);

            SelectResolution(width, height, bit);

            CbVideoCard.Items.Clear();
            string currentGpu = HardwareInfo.FromCfgVideoCard(_cfg.Get("videocard", ""));
            var gpus = HardwareInfo.GetGpuNames();

            foreach (var gpu in gpus)
            {
                CbVideoCard.Items.Add(gpu);
            }

            // A card named in the cfg but not detected is kept as the first entry so the user
            // still sees it.
            if (!string.IsNullOrWhiteSpace(currentGpu) && !gpus.Contains(currentGpu))
            {
                CbVideoCard.Items.Insert(0, currentGpu);
            }

            // Prefers the cfg card if it is detected, otherwise the first detected card, otherwise
            // the cfg name. Example: cfg "X", detected ["A","B"] gives items ["X","A","B"] and
            // selects "A".
            string? selectedGpu = gpus.Contains(currentGpu) ? currentGpu : (gpus.FirstOrDefault() ?? currentGpu);
            CbVideoCard.SelectedItem = selectedGpu;
            // Text is set as well, because saving reads CbVideoCard.Text rather than SelectedItem.
            CbVideoCard.Text = selectedGpu ?? currentGpu;

            SelectByTag(CbWater, _cfg.GetInt("ocean", 2));
            SelectByTag(CbObject, _cfg.GetInt("object", 1));
            SelectByTag(CbCharacter, _cfg.GetInt("character", 1));
            SelectByTag(CbTerrain, _cfg.GetInt("heightfield", 2));
            SelectByTag(CbSky, _cfg.GetInt("sky", 1));
            SelectByTag(CbTree, _cfg.GetInt("tree", 2));

            ChkWindowMode.IsChecked = _cfg.GetInt("windowmode", 0) == 1;
            ChkShadow.IsChecked = _cfg.GetInt("shadowmap", 1) == 1;
            ChkGlare.IsChecked = _cfg.GetInt("glarerender", 1) == 1;
            ChkWaterReflection.IsChecked = _cfg.GetInt("waterreflection", 0) == 1;
            ChkTreeNormal.IsChecked = _cfg.GetInt("treenormalmap", 1) == 1;
            ChkAudio.IsChecked = _cfg.GetInt("audio", 1) == 1;
            ChkGpuSkin.IsChecked = _cfg.GetInt("gpuskinning", 0) == 1;

            SelectByTag(CbTexture, _cfg.GetInt("texture", 2));
            SelectByTag(CbShader, _cfg.GetInt("shaderversion", 2));
            // During construction IsLoaded is false, so this does not trigger the preset handler
            // and the values just loaded are kept.
            CbQuality.SelectedIndex = 2;
            TxtStatus.Text = "Loaded.";
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(_cfgPath))
            {
                TxtStatus.Text = "R2.cfg not found.";
                return;
            }

            // Width, height and bit are written only when the selected item has a three-part
            // string tag; otherwise the loaded values stay.
            if (CbResolution.SelectedItem is ComboBoxItem resItem && resItem.Tag is string resTag)
            {
                var parts = resTag.Split('|');
                if (parts.Length == 3)
                {
                    _cfg.SetDirty("width", parts[0]);
                    _cfg.SetDirty("height", parts[1]);
                    _cfg.SetDirty("bit", parts[2]);
                }
            }

            // Reading Text keeps a name typed into the box, not only one picked from the list.
            _cfg.SetDirty("videocard", HardwareInfo.ToCfgVideoCard(CbVideoCard.Text));
            _cfg.SetDirty("ocean", GetSelectedTagInt(CbWater).ToString());
            _cfg.SetDirty("object", GetSelectedTagInt(CbObject).ToString());
            _cfg.SetDirty("character", GetSelectedTagInt(CbCharacter).ToString());
            _cfg.SetDirty("heightfield", GetSelectedTagInt(CbTerrain).ToString());
            _cfg.SetDirty("sky", GetSelectedTagInt(CbSky).ToString());
            _cfg.SetDirty("tree", GetSelectedTagInt(CbTree).ToString());

            _cfg.SetDirty("windowmode", ChkWindowMode.IsChecked == true ? "1" : "0");
            _cfg.SetDirty("shadowmap", ChkShadow.IsChecked == true ? "1" : "0");
            _cfg.SetDirty("glarerender", ChkGlare.IsChecked == true ? "1" : "0");
            _cfg.SetDirty("waterreflection", ChkWaterReflection.IsChecked == true ? "1" : "0");
            _cfg.SetDirty("treenormalmap", ChkTreeNormal.IsChecked == true ? "1" : "0");
            _cfg.SetDirty("audio", ChkAudio.IsChecked == true ? "1" : "0");
            _cfg.SetDirty("gpuskinning", ChkGpuSkin.IsChecked == true ? "1" : "0");

            _cfg.SetDirty("texture", GetSelectedTagInt(CbTexture).ToString());
            _cfg.SetDirty("shaderversion", GetSelectedTagInt(CbShader).ToString());

            try
            {
                // Only reached after every SetDirty call above, so all edits are written together.
                _cfg.PatchSave(_cfgPath, createBackup: true, forceRewrite: false);
                TxtStatus.Text = "Saved.";
                DialogResult = true;
                Close();
            }
            catch (System.Exception ex)
            {
                // On failure the dialog stays open with the message, so the user can retry or
                // close.
                TxtStatus.Text = "Save failed: " + ex.Message;
            }
        }

        private void CbQuality_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips changes raised before the window is loaded, such as the index set in
            // LoadCfgToUi.
            if (!IsLoaded) return;

            switch (CbQuality.SelectedIndex)
            {
                // Index 0 lowers every detail level to tag 0; window mode, audio and GPU skinning
                // are never touched by any preset.
                case 0:
                    SetComboTag(CbTexture, 0);
                    SetComboTag(CbShader, 1);
                    SetComboTag(CbWater, 0);
                    SetComboTag(CbTerrain, 0);
                    SetComboTag(CbSky, 0);
                    SetComboTag(CbTree, 0);
                    SetComboTag(CbObject, 0);
                    SetComboTag(CbCharacter, 0);
                    ChkShadow.IsChecked = false;
                    ChkWaterReflection.IsChecked = false;
                    ChkGlare.IsChecked = false;
                    ChkTreeNormal.IsChecked = false;
                    break;

                case 1:
                    SetComboTag(CbTexture, 1);
                    SetComboTag(CbShader, 2);
                    SetComboTag(CbWater, 1);
                    SetComboTag(CbTerrain, 1);
                    SetComboTag(CbSky, 1);
                    SetComboTag(CbTree, 1);
                    SetComboTag(CbObject, 1);
                    SetComboTag(CbCharacter, 1);
                    ChkShadow.IsChecked = true;
                    ChkWaterReflection.IsChecked = false;
                    ChkGlare.IsChecked = true;
                    ChkTreeNormal.IsChecked = true;
                    break;

                // Covers index 2 and any other index, including -1 when nothing is selected.
                default:
                    SetComboTag(CbTexture, 2);
                    SetComboTag(CbShader, 2);
                    SetComboTag(CbWater, 2);
                    SetComboTag(CbTerrain, 2);
                    SetComboTag(CbSky, 2);
                    SetComboTag(CbTree, 2);
                    SetComboTag(CbObject, 2);
                    SetComboTag(CbCharacter, 2);
                    ChkShadow.IsChecked = true;
                    ChkWaterReflection.IsChecked = true;
                    ChkGlare.IsChecked = true;
                    ChkTreeNormal.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Finds the item whose tag parses to exactly w, h and bit; for example 1200, 800, 32
        /// matches "1200|800|32".
        /// </summary>
        private void SelectResolution(int w, int h, int bit)
        {
            foreach (var item in CbResolution.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag is string tag)
                {
                    var parts = tag.Split('|');
                    if (parts.Length == 3 &&
                        int.TryParse(parts[0], out int iw) &&
                        int.TryParse(parts[1], out int ih) &&
                        int.TryParse(parts[2], out int ibit) &&
                        iw == w && ih == h && ibit == bit)
                    {
                        CbResolution.SelectedItem = item;
                        return;
                    }
                }
            }

            // With no match, falls back to the second list entry rather than the first.
            CbResolution.SelectedIndex = 1;
        }

        /// <summary>
        /// Compares the string forms of the tag and the value; with no match it selects the first
        /// entry.
        /// </summary>
        private static void SelectByTag(ComboBox cb, int value)
        {
            foreach (ComboBoxItem item in cb.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag?.ToString() == value.ToString())
                {
                    cb.SelectedItem = item;
                    return;
                }
            }

            cb.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns 0 when nothing is selected or the tag is not an integer, so saving then writes
        /// "0".
        /// </summary>
        private static int GetSelectedTagInt(ComboBox cb)
        {
            if (cb.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out int v))
                return v;

            return 0;
        }

        /// <summary>
        /// Unlike SelectByTag, leaves the current selection unchanged when no tag matches.
        /// </summary>
        private static void SetComboTag(ComboBox cb, int tagValue)
        {
            foreach (ComboBoxItem item in cb.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag?.ToString() == tagValue.ToString())
                {
                    cb.SelectedItem = item;
                    return;
                }
            }
        }
    }
}
