// Stand-in for DevExpress WinForms (no registry serves it): only the members that the tray form
// calls, on plain WinForms controls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    /// <summary>
    /// Only False is defined here; DevExpress's DefaultBoolean also has True and Default.
    /// </summary>
    public enum DefaultBoolean
    {
        False
    }

    /// <summary>
    /// The images of an ImageCollection as the form's resources hold them: icon file bytes.
    /// </summary>
    [TypeConverter(typeof(ImageCollectionStreamerConverter))]
    public class ImageCollectionStreamer
    {
        public readonly List<Image> Images = new List<Image>();

        public ImageCollectionStreamer(byte[] iconBytes)
        {
            using (Icon icon = new Icon(new MemoryStream(iconBytes)))
            {
                Images.Add(icon.ToBitmap());
            }
        }
    }

    public class ImageCollectionStreamerConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(byte[]) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return value is byte[] ? new ImageCollectionStreamer((byte[])value) : base.ConvertFrom(context, culture, value);
        }
    }

    public class ImageCollection : Component, ISupportInitialize
    {
        public readonly ImageList.ImageCollection Images;
        private readonly ImageList List = new ImageList { ColorDepth = ColorDepth.Depth32Bit };

        public ImageCollection()
        {
            Images = List.Images;
        }

        public Size ImageSize
        {
            get { return List.ImageSize; }
            set { List.ImageSize = value; }
        }

        public ImageCollectionStreamer ImageStream
        {
            set
            {
                Images.Clear();
                foreach (Image image in value.Images)
                {
                    Images.Add(image);
                }
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}

namespace DevExpress.XtraEditors
{
    public class GroupControl : GroupBox, ISupportInitialize
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    public class MemoEdit : TextBox
    {
        public MemoEdit()
        {
            Multiline = true;
            Properties = new RepositoryItemMemoEdit(this);
        }

        public RepositoryItemMemoEdit Properties { get; private set; }
    }

    public class RepositoryItemMemoEdit : ISupportInitialize
    {
        private readonly TextBox Owner;

        public RepositoryItemMemoEdit(TextBox owner)
        {
            Owner = owner;
        }

        public bool ReadOnly
        {
            get { return Owner.ReadOnly; }
            set { Owner.ReadOnly = value; }
        }

        public ScrollBars ScrollBars
        {
            get { return Owner.ScrollBars; }
            set { Owner.ScrollBars = value; }
        }

        public bool WordWrap
        {
            get { return Owner.WordWrap; }
            set { Owner.WordWrap = value; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}

namespace DevExpress.XtraBars
{
    public class BarItem
    {
        public int Id { get; set; }
    }
}

namespace DevExpress.XtraBars.Ribbon
{
    public enum RibbonControlStyle
    {
        MacOffice
    }

    public enum ShowPageHeadersMode
    {
        ShowOnMultiplePages
    }

    public class RibbonQuickAccessToolbar
    {
        public bool ShowCustomizeItem { get; set; }
    }

    /// <summary>
    /// A ribbon with no pages: a strip at the top of its form.
    /// </summary>
    public class RibbonControl : Control, ISupportInitialize
    {
        public readonly List<BarItem> Items = new List<BarItem>();
        public readonly BarItem ExpandCollapseItem = new BarItem();
        public readonly RibbonQuickAccessToolbar Toolbar = new RibbonQuickAccessToolbar();

        public RibbonControl()
        {
            Dock = DockStyle.Top;
        }

        public int MaxItemId { get; set; }

        /// <summary>
        /// These ribbon settings are only stored here. In DevExpress they change the ribbon's look
        /// and which of its buttons appear, while this control draws nothing from them.
        /// </summary>
        public RibbonControlStyle RibbonStyle { get; set; }

        public DevExpress.Utils.DefaultBoolean ShowApplicationButton { get; set; }

        public DevExpress.Utils.DefaultBoolean ShowExpandCollapseButton { get; set; }

        public DevExpress.Utils.DefaultBoolean ShowFullScreenButton { get; set; }

        public ShowPageHeadersMode ShowPageHeadersMode { get; set; }

        public bool ShowToolbarCustomizeItem { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    public class RibbonForm : Form
    {
        public RibbonControl Ribbon { get; set; }
    }
}

namespace DevExpress.LookAndFeel
{
    public class UserLookAndFeel
    {
        public const string HighContrastSkinName = "High Contrast";

        public static readonly UserLookAndFeel Default = new UserLookAndFeel();

        public string SkinName { get; private set; } = "DevExpress Style";

        /// <summary>
        /// Only stores the name. DevExpress's UserLookAndFeel also applies the skin to the controls
        /// that follow it and raises StyleChanged.
        /// </summary>
        public void SetSkinStyle(string skinName)
        {
            SkinName = skinName;
        }
    }
}
