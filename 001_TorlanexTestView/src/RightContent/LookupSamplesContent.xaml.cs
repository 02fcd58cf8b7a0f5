/*
 * Browses the captured images. Enter lists the capture folders under the sample and template
 * paths; choosing one shows its bitmaps, which LookupModelImageLoader loads in the background.
 * Leave releases the shown images.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Controls;
using Torlanex.TestCore;
using Torlanex.TestView.Model;
using Torlanex.TestView.ViewModels;

namespace Torlanex.TestView.RightContent
{
    [CommandTypeAttribute(CommandType.LookupSamples)]
    public partial class LookupSamplesContent : UserControl, IRightContent
    {
        private readonly ObservableCollection<LookupModel> models = new ObservableCollection<LookupModel>();

        public LookupSamplesContent()
        {
            InitializeComponent();
            this.images.ItemsSource = this.models;
        }

        public void Enter(object state = null)
        {
            Fill(this.sampleFolders, TestConfig.Instance.FarFrrSamplePath);
            Fill(this.templateFolders, TestConfig.Instance.FarFrrTemplatePath);
        }

        public void Leave()
        {
            ClearImages();
        }

        private static void Fill(ComboBox box, string root)
        {
            box.Items.Clear();
            if (Directory.Exists(root))
            {
                foreach (var folder in Directory.GetDirectories(root))
                {
                    box.Items.Add(new FingerNameModel { Path = folder });
                }
            }
        }

        /// <summary>
        /// The loader shows each file name without the folder name in front (Prefix).
        /// </summary>
        private void OnFolderSelected(object sender, SelectionChangedEventArgs e)
        {
            var folder = ((ComboBox)sender).SelectedItem as FingerNameModel;
            if (folder == null)
            {
                return;
            }
            ClearImages();
            LookupModelImageLoader.Instance.Prefix = folder.FileName;
            foreach (var file in Directory.GetFiles(folder.Path, "*.bmp"))
            {
                var model = new LookupModel { Path = file };
                this.models.Add(model);
                LookupModelImageLoader.Instance.Push(model);
            }
        }

        private void ClearImages()
        {
            foreach (var model in this.models)
            {
                model.Dispose();
            }
            this.models.Clear();
        }
    }
}
