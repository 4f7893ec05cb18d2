/*
 * Provides a form for editing the settings of two switches. Each switch has a checkbox that
 * enables sending input and a combo box listing every VirtualKey value under a readable name.
 * LoadSettings stores a settings object, and PopulateUI copies it into the controls with change
 * handling suppressed. GetSettings writes the controls back into that object and returns a new
 * instance filled from it. ConfigureUI keeps each combo box enabled only while its checkbox is
 * checked; it runs from the checkbox handlers and at the end of PopulateUI.
 */
namespace HardwareService.UtilityApp
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Forms;
    using Utility;

    public class SettingsForm : Form
    {
        /// <summary>
        /// Settings the controls are read from and written back to. It is null until LoadSettings,
        /// PopulateUI or GetSettings supplies one.
        /// </summary>
        private HardwareServiceSettings _CurrentSettings = null;
        /// <summary>
        /// True while PopulateUI sets control values, so the CheckedChanged handlers do not
        /// reconfigure the UI partway through the update.
        /// </summary>
        private bool _SuppressUIChange = false;
        private IContainer components;
        private TabControl tabMain;
        private TabPage tabSwitches;
        private GroupBox grpSw2;
        private ComboBox cmbSw2Input;
        private CheckBox chkSw2Input;
        private GroupBox grpSw1;
        private ComboBox cmbSw1Input;
        private CheckBox chkSw1Input;

        /// <summary>
        /// The combos are filled after InitializeComponent creates them and before any settings
        /// load, because PopulateUI matches settings against their items.
        /// </summary>
        public SettingsForm()
        {
            InitializeComponent();

            FillInputCombo(cmbSw1Input);
            FillInputCombo(cmbSw2Input);
        }

        /// <summary>
        /// Map from VK name to a more human readable string. Return name if mapping is missing.
        /// </summary>
        /// <param name="vkcode"></param>
        /// <returns></returns>
        private static string GetFriendlyKeyName(VirtualKey vkcode)
        {
            // Keys with a resource string get that string. Any other key shows its enum member
            // name.
            switch (vkcode)
            {
                case VirtualKey.VIRTKEY_UNSPECIFIED:
                    return Properties.Resources.HwSv_KeyUnspecified;
                case VirtualKey.VK_LBUTTON:
                    return Properties.Resources.HwSv_KeyLeftMouseButton;
                case VirtualKey.VK_RBUTTON:
                    return Properties.Resources.HwSv_KeyRightMouseButton;
                case VirtualKey.VK_TAB:
                    return Properties.Resources.HwSv_KeyTab;
                case VirtualKey.VK_RETURN:
                    return Properties.Resources.HwSv_KeyReturn;
                case VirtualKey.VK_ESCAPE:
                    return Properties.Resources.HwSv_KeyEscape;
                case VirtualKey.VK_SPACE:
                    return Properties.Resources.HwSv_KeySpace;
                case VirtualKey.VK_PAGEUP:
                    return Properties.Resources.HwSv_KeyPageup;
                case VirtualKey.VK_PAGEDOWN:
                    return Properties.Resources.HwSv_KeyPagedown;
                case VirtualKey.VK_END:
                    return Properties.Resources.HwSv_KeyEnd;
                case VirtualKey.VK_HOME:
                    return Properties.Resources.HwSv_KeyHome;
                case VirtualKey.VK_LEFT:
                    return Properties.Resources.HwSv_KeyLeft;
                case VirtualKey.VK_UP:
                    return Properties.Resources.HwSv_KeyUp;
                case VirtualKey.VK_RIGHT:
                    return Properties.Resources.HwSv_KeyRight;
                case VirtualKey.VK_DOWN:
                    return Properties.Resources.HwSv_KeyDown;
                case VirtualKey.VK_INSERT:
                    return Properties.Resources.HwSv_KeyInsert;
                case VirtualKey.VK_DELETE:
                    return Properties.Resources.HwSv_KeyDelete;
                default:
                    return Enum.GetName(typeof(VirtualKey), vkcode);
            }
        }

        /// <summary>
        /// Clears the combo and refills it with one item per VirtualKey value, in the order
        /// Enum.GetValues returns them. A null combo is ignored.
        /// </summary>
        private void FillInputCombo( ComboBox combo )
        {
            if ( null == combo )
            {
                return;
            }

            combo.Items.Clear();

            List<VirtualKey> vkeys = Enum.GetValues( typeof( VirtualKey ) ).Cast<VirtualKey>().ToList();
            foreach ( VirtualKey vkey in vkeys )
            {
                combo.Items.Add( new ComboBoxVirtualKeyItem( vkey ) );
            }
        }

        /// <summary>
        /// Combo item pairing a key with its display text. ToString returns Text, so the ComboBox
        /// shows the friendly name, while Value is used to match and read selections.
        /// </summary>
        private class ComboBoxVirtualKeyItem
        {
            private ComboBoxVirtualKeyItem() { }
            internal ComboBoxVirtualKeyItem( VirtualKey key )
            {
                Text = GetFriendlyKeyName(key);
                Value = key;
            }

            public override string ToString()
            {
                return Text;
            }
            public string Text { get; set; }
            public VirtualKey Value { get; set; }
        }

        /// <summary>
        /// With no settings loaded, a default HardwareServiceSettings is shown. If no item's Value
        /// equals a switch's SendInputValue, that combo keeps its previous selection.
        /// </summary>
        private void PopulateUI()
        {
            if ( null == _CurrentSettings )
            {
                _CurrentSettings = new HardwareServiceSettings();
            }

            _SuppressUIChange = true;

            chkSw1Input.Checked = _CurrentSettings.Switch1.SendInput;
            // Find the combo box item matching the value
            foreach ( ComboBoxVirtualKeyItem vkitem in cmbSw1Input.Items )
            {
                if ( vkitem.Value == _CurrentSettings.Switch1.SendInputValue )
                {
                    cmbSw1Input.SelectedItem = vkitem;
                    break;
                }
            }

            chkSw2Input.Checked = _CurrentSettings.Switch2.SendInput;
            // Find the combo box item matching the value
            foreach (ComboBoxVirtualKeyItem vkitem in cmbSw2Input.Items)
            {
                if ( vkitem.Value == _CurrentSettings.Switch2.SendInputValue )
                {
                    cmbSw2Input.SelectedItem = vkitem;
                    break;
                }
            }

            _SuppressUIChange = false;

            // Called once after suppression is lifted, so the enabled state matches the final
            // checkbox values.
            ConfigureUI();
        }

        /// <summary>
        /// Skipped while PopulateUI is updating. Example: with switch 1 checked and switch 2
        /// unchecked, only the switch 1 combo is enabled.
        /// </summary>
        private void ConfigureUI()
        {
            if ( _SuppressUIChange )
            {
                return;
            }
            
            cmbSw1Input.Enabled = chkSw1Input.Checked;
            cmbSw2Input.Enabled = chkSw2Input.Checked;
        }

        /// <summary>
        /// Prompts user to set new app path. If no path selected, the original path is returned
        /// </summary>
        /// <param name="originalPath"></param>
        /// <returns></returns>
        private string UpdateAppPath( string originalPath )
        {
            // The dialog opens in the original path's folder if that folder exists, otherwise in
            // c:\. It preselects the file if the file exists. Cancel returns originalPath
            // unchanged, even when it is null or empty.
            OpenFileDialog fileDialog = new OpenFileDialog();
            if ( !string.IsNullOrEmpty( originalPath ) &&
                 System.IO.Directory.Exists( System.IO.Path.GetDirectoryName( originalPath ) ) )
            {
                fileDialog.InitialDirectory = System.IO.Path.GetDirectoryName( originalPath );
            }
            else
            {
                fileDialog.InitialDirectory = @"c:\";
            }
            if ( !string.IsNullOrEmpty( originalPath ) &&
                 System.IO.File.Exists( System.IO.Path.GetFullPath( originalPath ) ) )
            {
                fileDialog.FileName = System.IO.Path.GetFullPath( originalPath );
            }
            fileDialog.Filter = "applications (*.exe)|*.exe|All files (*.*)|*.*";
            fileDialog.FilterIndex = 1;
            fileDialog.RestoreDirectory = true;

            if ( fileDialog.ShowDialog() == DialogResult.OK )
            {
                return fileDialog.FileName;
            }
            return originalPath;
        }

        /// <summary>
        /// Keeps a reference to the given object, not a copy, so a later GetSettings writes the UI
        /// values into it. Passing null shows defaults.
        /// </summary>
        public void LoadSettings( HardwareServiceSettings settings )
        {
            _CurrentSettings = settings;
            PopulateUI();
        }

        /// <summary>
        /// Writes the checkbox and combo values into the current settings, using
        /// VIRTKEY_UNSPECIFIED when a combo has no selection.
        /// </summary>
        public HardwareServiceSettings GetSettings()
        {
            if ( null == _CurrentSettings )
            {
                _CurrentSettings = new HardwareServiceSettings();
            }

            _CurrentSettings.Switch1.SendInput = chkSw1Input.Checked;
            if (null != cmbSw1Input.SelectedItem)
            {
                _CurrentSettings.Switch1.SendInputValue = ( ( ComboBoxVirtualKeyItem ) cmbSw1Input.SelectedItem ).Value;
            }
            else
            {
                _CurrentSettings.Switch1.SendInputValue = VirtualKey.VIRTKEY_UNSPECIFIED;
            }

            _CurrentSettings.Switch2.SendInput = chkSw2Input.Checked;
            if (null != cmbSw2Input.SelectedItem)
            {
                _CurrentSettings.Switch2.SendInputValue = ( ( ComboBoxVirtualKeyItem )cmbSw2Input.SelectedItem ).Value;
            }
            else
            {
                _CurrentSettings.Switch2.SendInputValue = VirtualKey.VIRTKEY_UNSPECIFIED;
            }

            // The caller receives a new instance filled by CopyFrom, rather than the form's own
            // object.
            HardwareServiceSettings settings = new HardwareServiceSettings();
            settings.CopyFrom( _CurrentSettings );
            return settings;
        }


        #region Event Handlers

        private void chkSw1Input_CheckedChanged(object sender, EventArgs e)
        {
            ConfigureUI();
        }

        private void chkSw2Input_CheckedChanged(object sender, EventArgs e)
        {
            ConfigureUI();
        }

        #endregion

        /// <summary>
        /// When called with disposing true, releases the designer components container before the
        /// base form is disposed.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && 
                 ( null != components ) )
             {
                 components.Dispose();
             }
             base.Dispose( disposing );
         }

         /// <summary>
         /// Designer layout with two group boxes on one tab, each holding an input checkbox and a
         /// key combo. Each checkbox's CheckedChanged event is wired to a handler that calls
         /// ConfigureUI.
         /// </summary>
         private void InitializeComponent()
         {
             System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SettingsForm));
             this.tabMain = new System.Windows.Forms.TabControl();
             this.tabSwitches = new System.Windows.Forms.TabPage();
             this.grpSw2 = new System.Windows.Forms.GroupBox();
             this.cmbSw2Input = new System.Windows.Forms.ComboBox();
             this.chkSw2Input = new System.Windows.Forms.CheckBox();
             this.grpSw1 = new System.Windows.Forms.GroupBox();
             this.cmbSw1Input = new System.Windows.Forms.ComboBox();
             this.chkSw1Input = new System.Windows.Forms.CheckBox();
             this.tabMain.SuspendLayout();
             this.tabSwitches.SuspendLayout();
             this.grpSw2.SuspendLayout();
             this.grpSw1.SuspendLayout();
             this.SuspendLayout();
             // 
             // tabMain
             // 
             this.tabMain.Controls.Add(this.tabSwitches);
             this.tabMain.Dock = System.Windows.Forms.DockStyle.Fill;
             this.tabMain.Font = new System.Drawing.Font("Microsoft Sans Serif", 21.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
             this.tabMain.Location = new System.Drawing.Point(0, 0);
             this.tabMain.Name = "tabMain";
             this.tabMain.SelectedIndex = 0;
             this.tabMain.Size = new System.Drawing.Size(911, 222);
             this.tabMain.TabIndex = 0;
            // 
            // tabSwitches
            // 
            this.tabSwitches.Controls.Add(this.grpSw2);
            this.tabSwitches.Controls.Add(this.grpSw1);
            this.tabSwitches.Location = new System.Drawing.Point(4, 42);
            this.tabSwitches.Name = "tabSwitches";
            this.tabSwitches.Padding = new System.Windows.Forms.Padding(3);
            this.tabSwitches.Size = new System.Drawing.Size(903, 176);
            this.tabSwitches.TabIndex = 0;
            this.tabSwitches.Text = Properties.Resources.HwSv_ConfigureSwitchTab;
            this.tabSwitches.UseVisualStyleBackColor = true;
            // 
            // grpSw2
            // 
            this.grpSw2.Controls.Add(this.cmbSw2Input);
            this.grpSw2.Controls.Add(this.chkSw2Input);
            this.grpSw2.Location = new System.Drawing.Point(487, 6);
            this.grpSw2.Name = "grpSw2";
            this.grpSw2.Size = new System.Drawing.Size(408, 148);
            this.grpSw2.TabIndex = 6;
            this.grpSw2.TabStop = false;
            this.grpSw2.Text = "Switch 2 (SW2)";
            // 
            // cmbSw2Input
            // 
            this.cmbSw2Input.FormattingEnabled = true;
            this.cmbSw2Input.Location = new System.Drawing.Point(41, 80);
            this.cmbSw2Input.Name = "cmbSw2Input";
            this.cmbSw2Input.Size = new System.Drawing.Size(361, 41);
            this.cmbSw2Input.TabIndex = 5;
            // 
            // chkSw2Input
            // 
            this.chkSw2Input.AutoSize = true;
            this.chkSw2Input.Location = new System.Drawing.Point(17, 46);
            this.chkSw2Input.Name = "chkSw2Input";
            this.chkSw2Input.Size = new System.Drawing.Size(98, 37);
            this.chkSw2Input.TabIndex = 4;
            this.chkSw2Input.Text = Properties.Resources.HwSv_InputEnabled;
            this.chkSw2Input.UseVisualStyleBackColor = true;
            this.chkSw2Input.CheckedChanged += new System.EventHandler(this.chkSw2Input_CheckedChanged);
            // 
            // grpSw1
            // 
            this.grpSw1.Controls.Add(this.cmbSw1Input);
            this.grpSw1.Controls.Add(this.chkSw1Input);
            this.grpSw1.Location = new System.Drawing.Point(46, 6);
            this.grpSw1.Name = "grpSw1";
            this.grpSw1.Size = new System.Drawing.Size(418, 148);
            this.grpSw1.TabIndex = 2;
            this.grpSw1.TabStop = false;
            this.grpSw1.Text = "Switch 1 (SW1)";
            // 
            // cmbSw1Input
            // 
            this.cmbSw1Input.FormattingEnabled = true;
            this.cmbSw1Input.Location = new System.Drawing.Point(40, 79);
            this.cmbSw1Input.Name = "cmbSw1Input";
            this.cmbSw1Input.Size = new System.Drawing.Size(372, 41);
            this.cmbSw1Input.TabIndex = 5;
            // 
            // chkSw1Input
            // 
            this.chkSw1Input.AutoSize = true;
            this.chkSw1Input.Location = new System.Drawing.Point(16, 39);
            this.chkSw1Input.Name = "chkSw1Input";
            this.chkSw1Input.Size = new System.Drawing.Size(98, 37);
            this.chkSw1Input.TabIndex = 4;
            this.chkSw1Input.Text = Properties.Resources.HwSv_InputEnabled;
            this.chkSw1Input.UseVisualStyleBackColor = true;
            this.chkSw1Input.CheckedChanged += new System.EventHandler(this.chkSw1Input_CheckedChanged);
            // 
            // SettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(911, 222);
            this.Controls.Add(this.tabMain);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SettingsForm";
            this.Text = "Hardware Settings";
            this.tabMain.ResumeLayout(false);
            this.tabSwitches.ResumeLayout(false);
            this.grpSw2.ResumeLayout(false);
            this.grpSw2.PerformLayout();
            this.grpSw1.ResumeLayout(false);
            this.grpSw1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
