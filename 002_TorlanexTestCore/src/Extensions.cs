using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Xml;

namespace Torlanex.TestCore
{
    public static class EnumExtension
    {
        /// <summary>
        /// The attribute of type T on the enum member, or null.
        /// </summary>
        public static T GetAttibute<T>(this Enum value) where T : Attribute
        {
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<T>();
        }

        /// <summary>
        /// The steps whose TestTypeAttribute names the given test type, in enum order.
        /// </summary>
        public static IList<ControlType> GetValuesFromTestType(TestType testType)
        {
            return Enum.GetValues(typeof(ControlType)).Cast<ControlType>()
                .Where(type => type.GetAttibute<TestTypeAttribute>() is TestTypeAttribute attribute && (attribute.Type & testType) != 0)
                .ToList();
        }
    }

    public static class XmlNodeExtension
    {
        /// <summary>
        /// The child element of that name, or null.
        /// </summary>
        public static XmlNode FindElement(this XmlNode node, string name)
        {
            return node.ChildNodes.OfType<XmlElement>().FirstOrDefault(element => element.Name == name);
        }

        /// <summary>
        /// Appends a child element of that name carrying the named attributes, empty.
        /// </summary>
        public static XmlNode AppendElement(this XmlNode node, string name, params string[] attributeNames)
        {
            XmlElement element = (node as XmlDocument ?? node.OwnerDocument).CreateElement(name);
            foreach (string attributeName in attributeNames)
            {
                element.SetAttribute(attributeName, "");
            }
            return node.AppendChild(element);
        }
    }

    public static class ArrayExtension
    {
        public static T[] SubArray<T>(this T[] array, int start, int count)
        {
            T[] result = new T[count];
            Array.Copy(array, start, result, 0, count);
            return result;
        }
    }

    public static class Extension
    {
        /// <summary>
        /// Waits, in short steps, up to that long for the task, letting the window handle its
        /// messages between the steps.
        /// </summary>
        public static void IntervalWait(this Task task, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!task.Wait(Math.Max(0, Math.Min(100, milliseconds - (int)watch.ElapsedMilliseconds))) && watch.ElapsedMilliseconds < milliseconds)
            {
                DoEvents();
            }
        }

        /// <summary>
        /// Lets the WPF window handle its messages. Only the WPF program loads PresentationFramework;
        /// elsewhere (console mode, Mono) this touches no WPF type.
        /// </summary>
        internal static void DoEvents()
        {
            if (AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetName().Name == "PresentationFramework"))
            {
                DoEventsCore();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DoEventsCore()
        {
            System.Windows.Application.Current.DoEvents();
        }
    }

    public static class ApplicationExtension
    {
        /// <summary>
        /// Lets the application's UI thread handle its pending messages; nothing without one.
        /// </summary>
        public static void DoEvents(this System.Windows.Application app)
        {
            app?.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }
    }
}
