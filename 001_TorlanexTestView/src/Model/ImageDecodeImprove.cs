/*
 * Holds the data used to browse captured fingerprint images and loads those images off the UI
 * thread. A LookupModel is given its Path and pushed to LookupModelImageLoader. The loader's
 * single background thread fills in the display name, creation time and size. It then builds the
 * BitmapImage on the UI dispatcher and assigns it to Image so bindings update. Push and the worker
 * share the queue under lockobj, and the worker waits on an empty queue until Push
 * pulses it. FingerNameModel separately turns a full path into a list entry that shows only the
 * file name.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Torlanex.Warpper;

namespace Torlanex.TestView.Model
{
    /// <summary>
    /// Bindable record for one image file. Every setter except Path raises PropertyChanged, so Path
    /// is set before the model is queued and the loader fills in the other fields.
    /// </summary>
    public class LookupModel : ObservableObject,IDisposable
    {
        private ImageSource image;
        public ImageSource Image
        {
            get { return image; }
            set
            {
                image = value;
                RaisePropertyChanged(() => Image);
            }
        }
        private string fileName;
        public string FileName
        {
            get { return fileName; }
            set
            {
                fileName = value;
                RaisePropertyChanged(() => FileName);
            }
        }
        private string path;
        public string Path
        {
            get { return path; }
            set
            {
                path = value;
            }
        }
        private string size;
        public string Size
        {
            get { return size; }
            set
            {
                size = value;
                RaisePropertyChanged(() => Size);
            }
        }
        private string dateTime;
        public string DateTime
        {
            get { return dateTime; }
            set
            {
                dateTime = value;
                RaisePropertyChanged(() => DateTime);
            }
        }
        ~LookupModel()
        {
            Dispose();//析构函数  
        }

        /// <summary>
        /// Closes and detaches the image's source stream on the UI thread, because that thread
        /// created the BitmapImage. Images that are not BitmapImage, or have no stream, are left as
        /// they are. BeginInvoke only queues this work, so it may run after Dispose returns.
        /// </summary>
        public void Dispose()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    BitmapImage bp = this.image as BitmapImage;
                    if (bp != null)
                    {
                        if (bp.StreamSource != null)
                        {
                            bp.StreamSource.Close();
                            bp.StreamSource = null;
                        }
                    }
                }
                ));//释放引用对象  
            // Finalization is suppressed because the stream release has already been scheduled.
            GC.SuppressFinalize(this);
        }
    }

    public class FingerNameModel
    {
        public string FileName { get; set; }
        private string path;
        public string Path
        {
            get
            {
                return path;
            }
            // Setting Path also derives FileName from the text after the last backslash; for
            // example, C:\img\a.bmp gives a.bmp. With no backslash, LastIndexOf returns -1, so the
            // whole path is kept.
            set
            {
                path = value;
                int index = path.LastIndexOf('\\');
                FileName = path.Substring(index + 1, path.Length - index - 1);
            }
        }
        /// <summary>
        /// Returns only the file name, so a list bound to these objects shows names instead of full
        /// paths.
        /// </summary>
        public override string ToString()
        {
            return FileName;
        }
    }



    /// <summary>
    /// 图像加载
    /// </summary>
    public class LookupModelImageLoader : Singleton<LookupModelImageLoader>
    {
        /// <summary>
        /// Guards queue, which both Push and the worker thread touch.
        /// </summary>
        private object lockobj = new object();
        private System.Threading.Thread thread;
        private Queue<LookupModel> queue = new Queue<LookupModel>();
        public string Prefix
        {
            get;
            set;
        }
        public LookupModelImageLoader()
        {
            // One worker per loader; as a background thread it does not keep the process alive at
            // exit.
            thread = new System.Threading.Thread(Process) { IsBackground = true };
            thread.Start();
        }
        public void Push(LookupModel model)
        {
            lock (lockobj)
            {
                queue.Enqueue(model);
                // The worker waits on lockobj when it finds the queue empty, so a push must wake it
                // or the new model would not be processed.
                System.Threading.Monitor.Pulse(lockobj);
            }
        }
        private void Process()
        {
            while (true)
            {
                LookupModel model = null;
                lock (lockobj)
                {
                    // An empty queue parks this thread until Push pulses lockobj.
                    while (queue.Count <= 0)
                    {
                        System.Threading.Monitor.Wait(lockobj);
                    }
                    model = queue.Dequeue();
                }
                if (model != null)
                {
                    // Names longer than five characters lose their first Prefix.Length + 1
                    // characters. For example, with Prefix "img" the name img_00123 (9 characters)
                    // loses 4 and shows 00123. Prefix therefore has to be set before such files
                    // are pushed.
                    if (Path.GetFileNameWithoutExtension(model.Path).Length > 5)
                    {
                        model.FileName = Path.GetFileNameWithoutExtension(model.Path).Remove(0, Prefix.Length + 1);
                    }
                    else
                    {
                        model.FileName = Path.GetFileNameWithoutExtension(model.Path);
                    }
                    // Creation time and size are read from disk on the worker thread. The size is
                    // bytes over 1024 to two decimals; for example, 2560 bytes becomes 2.50KB.
                    model.DateTime = System.IO.File.GetCreationTime(model.Path).ToLocalTime().ToString();
                    model.Size = string.Format("{0}KB", (new FileInfo(model.Path).Length / 1024d).ToString("F2"));
                    // The BitmapImage is built on the UI thread, since WPF objects belong to the
                    // thread that creates them. Invoke blocks the worker until Image is set, so
                    // models finish one at a time in queue order.
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(
                         () =>
                         {
                             BitmapImage image = new BitmapImage();
                             image.BeginInit();
                             // Reading the whole file into a MemoryStream means the image does not
                             // hold the file open; Dispose later closes this stream.
                             var memoryStream = new MemoryStream(File.ReadAllBytes(model.Path));
                             image.StreamSource = memoryStream;
                             image.EndInit();
                             model.Image = image;
                         }));
                }
            }
        }
    }
}
