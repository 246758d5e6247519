// Stand-in for the Krypton toolkit (ComponentFactory.Krypton.Toolkit), which no package registry
// here serves. Each Krypton control is the matching Windows Forms control with the members that
// the program calls; palette settings are kept, and the colours they name are applied.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentFactory.Krypton.Toolkit
{
    /// <summary>
    /// Every PaletteMode, style and Style property in this stub only stores its value, and the
    /// control looks the same whatever is set; Krypton chooses its palette and drawing from these
    /// values.
    /// </summary>
    public enum PaletteMode { Global, ProfessionalSystem }

    public enum PaletteBackStyle { PanelClient, InputControlStandalone, ControlClient }

    public enum PaletteBorderStyle { InputControlStandalone }

    public enum ButtonStyle { Standalone, ListItem, InputControl }

    public enum InputControlStyle { Standalone }

    public enum LabelStyle { NormalControl }

    public enum SeparatorStyle { LowProfile }

    // A background colour that is applied to its control.
    public class PaletteBack
    {
        private readonly Control owner;

        internal PaletteBack(Control owner)
        {
            this.owner = owner;
        }

        public Color Color1
        {
            get => owner.BackColor;
            set => owner.BackColor = value;
        }
    }

    public class PaletteSplitContainerState
    {
        internal PaletteSplitContainerState(Control owner)
        {
            Back = new PaletteBack(owner);
        }

        public PaletteBack Back { get; }
    }

    public class ButtonImageStates
    {
        public Image ImageCheckedNormal { get; set; }

        public Image ImageCheckedPressed { get; set; }

        public Image ImageCheckedTracking { get; set; }
    }

    // The content of a button or label; Text and Image are those of the control.
    public class ContentValues
    {
        private readonly ButtonBase button;

        private readonly Label label;

        internal ContentValues(ButtonBase button, Label label)
        {
            this.button = button;
            this.label = label;
        }

        /// <summary>
        /// ExtraText and ImageStates are kept but never shown here, while a Krypton button or label
        /// draws ExtraText next to its Text.
        /// </summary>
        public string ExtraText { get; set; }

        public ButtonImageStates ImageStates { get; } = new ButtonImageStates();

        public Image Image
        {
            get => button?.Image ?? label.Image;
            set
            {
                if (button != null)
                {
                    button.Image = value;
                }
                else
                {
                    label.Image = value;
                }
            }
        }

        public string Text
        {
            get => ((Control)button ?? label).Text;
            set => ((Control)button ?? label).Text = value;
        }
    }

    public class KryptonForm : Form
    {
        public PaletteMode PaletteMode { get; set; }
    }

    public class KryptonPanel : Panel, ISupportInitialize
    {
        public KryptonPanel()
        {
            StateCommon = new PaletteBack(this);
        }

        public PaletteMode PaletteMode { get; set; }

        public PaletteBackStyle PanelBackStyle { get; set; }

        public PaletteBack StateCommon { get; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    // Each side holds a Krypton panel that fills it.
    public class KryptonSplitContainer : SplitContainer
    {
        /// <summary>
        /// Controls added to Panel1 or Panel2 sit inside a KryptonPanel nested in the Windows Forms
        /// side panel; a Krypton split container exposes its own side panels directly.
        /// </summary>
        public KryptonSplitContainer()
        {
            StateCommon = new PaletteSplitContainerState(this);
            Panel1 = new KryptonPanel { Dock = DockStyle.Fill };
            Panel2 = new KryptonPanel { Dock = DockStyle.Fill };
            base.Panel1.Controls.Add(Panel1);
            base.Panel2.Controls.Add(Panel2);
        }

        public new KryptonPanel Panel1 { get; }

        public new KryptonPanel Panel2 { get; }

        public PaletteBackStyle ContainerBackStyle { get; set; }

        public PaletteMode PaletteMode { get; set; }

        public SeparatorStyle SeparatorStyle { get; set; }

        public PaletteSplitContainerState StateCommon { get; }
    }

    public class KryptonButton : Button
    {
        public KryptonButton()
        {
            Values = new ContentValues(this, null);
        }

        public ButtonStyle ButtonStyle { get; set; }

        public PaletteMode PaletteMode { get; set; }

        public ContentValues Values { get; }
    }

    public class ContextPositionMenuArgs : EventArgs
    {
    }

    // A click raises DropDown, then shows the KryptonContextMenu below the button.
    public class KryptonDropButton : KryptonButton
    {
        private readonly ContextMenuStrip strip = new ContextMenuStrip();

        public event EventHandler<ContextPositionMenuArgs> DropDown;

        public KryptonContextMenu KryptonContextMenu { get; set; }

        public bool Splitter { get; set; }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            DropDown?.Invoke(this, new ContextPositionMenuArgs());
            strip.Items.Clear();
            if (KryptonContextMenu == null || !Enabled)
            {
                return;
            }

            // The drop-down menu is rebuilt as a plain strip of text items on each click, so item
            // images, separators and other Krypton item kinds do not appear; a Krypton drop button
            // shows the KryptonContextMenu itself.
            foreach (KryptonContextMenuItems items in KryptonContextMenu.Items)
            {
                foreach (KryptonContextMenuItem item in items.Items)
                {
                    strip.Items.Add(item.Text, null, (sender, args) => item.PerformClick());
                }
            }

            if (strip.Items.Count > 0)
            {
                strip.Show(this, new Point(0, Height));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                strip.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    public class KryptonLabel : Label
    {
        public KryptonLabel()
        {
            AutoSize = true;
            Values = new ContentValues(null, this);
        }

        public LabelStyle LabelStyle { get; set; }

        public PaletteMode PaletteMode { get; set; }

        public ContentValues Values { get; }
    }

    public class KryptonTextBox : TextBox
    {
        public InputControlStyle InputControlStyle { get; set; }

        public PaletteMode PaletteMode { get; set; }

        // Enter validates the box and presses the form's accept button without moving the focus,
        // as on Windows; Mono's form would move the focus to the button first.
        protected override bool ProcessDialogKey(Keys keyData)
        {
            Form form = FindForm();
            if (keyData == Keys.Enter && form?.AcceptButton != null)
            {
                CancelEventArgs validating = new CancelEventArgs();
                OnValidating(validating);
                if (!validating.Cancel)
                {
                    OnValidated(EventArgs.Empty);
                    form.AcceptButton.PerformClick();
                }

                return true;
            }

            return base.ProcessDialogKey(keyData);
        }
    }

    public class KryptonComboBox : ComboBox
    {
        public PaletteBackStyle DropBackStyle { get; set; }

        public ButtonStyle DropButtonStyle { get; set; }

        public InputControlStyle InputControlStyle { get; set; }

        public ButtonStyle ItemStyle { get; set; }

        public PaletteMode PaletteMode { get; set; }
    }

    // Items are shown, and sorted, by their ShortText.
    public class KryptonListBox : ListBox
    {
        public PaletteBackStyle BackStyle { get; set; }

        public new PaletteBorderStyle BorderStyle { get; set; }

        public ButtonStyle ItemStyle { get; set; }

        public PaletteMode PaletteMode { get; set; }
    }

    public class KryptonListItem
    {
        public KryptonListItem(string shortText)
        {
            ShortText = shortText;
        }

        public string ShortText { get; set; }

        public object Tag { get; set; }

        public override string ToString() => ShortText;
    }

    public class KryptonContextMenu : Component
    {
        public List<KryptonContextMenuItems> Items { get; } = new List<KryptonContextMenuItems>();

        public PaletteMode PaletteMode { get; set; }

        public object Tag { get; set; }
    }

    public class KryptonContextMenuItems
    {
        public KryptonContextMenuItemCollection Items { get; } = new KryptonContextMenuItemCollection();
    }

    public class KryptonContextMenuItemCollection : List<KryptonContextMenuItem>
    {
    }

    public class KryptonContextMenuItem
    {
        private readonly EventHandler click;

        public KryptonContextMenuItem(string text, EventHandler click)
        {
            Text = text;
            this.click = click;
        }

        public string Text { get; set; }

        public object Tag { get; set; }

        public void PerformClick() => click?.Invoke(this, EventArgs.Empty);
    }
}
