/*
 * Provides the settings panel as an IRightContent user control tagged with CommandType.Settings;
 * it only loads its XAML, which declares no content.
 */
using Torlanex.TestView.ViewModels;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Torlanex.Warpper;
using Torlanex.TestCore;
using Torlanex.TestView.Pages;

namespace Torlanex.TestView.RightContent
{
    [CommandTypeAttribute(CommandType.Settings)]
    /// <summary>
    /// Interaction logic for SettingsContent.xaml
    /// </summary>
    public partial class SettingsContent : UserControl, IRightContent
    {
        public SettingsContent()
        {
            InitializeComponent();
        }

        #region IRightContent

        /// <summary>
        /// Entering ignores the state argument, so callers may pass anything or omit it.
        /// </summary>
        public void Enter(object state = null)
        {
        }

        /// <summary>
        /// There is no state to release on leaving.
        /// </summary>
        public void Leave()
        {
        }
        #endregion
    }
}
