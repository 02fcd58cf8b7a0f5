/*
 * Finds the right-panel content for a CommandType: the class of this assembly that carries a
 * CommandTypeAttribute for it. Each class is created once and then returned again, so the content
 * shown and the content a command enters are the same object. A type no class carries gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Torlanex.TestView.ViewModels;
using Torlanex.Warpper;

namespace Torlanex.TestView.RightContent
{
    public class RightContentFactory : Singleton<RightContentFactory>
    {
        private readonly Dictionary<Type, UIElement> contents = new Dictionary<Type, UIElement>();

        public UIElement GetContent(CommandType type)
        {
            var contentType = typeof(RightContentFactory).Assembly.GetTypes().FirstOrDefault(t =>
                t.GetCustomAttributes(typeof(CommandTypeAttribute), false).Any(a => ((CommandTypeAttribute)a).Type == type));
            if (contentType == null)
            {
                return null;
            }
            if (!contents.TryGetValue(contentType, out UIElement content))
            {
                content = (UIElement)Activator.CreateInstance(contentType);
                contents.Add(contentType, content);
            }
            return content;
        }
    }
}
