/*
 * Marks a class with one or more CommandType values; AllowMultiple lets a single class carry
 * several, each attribute instance keeping its value in Type.
 */
using System;
using Torlanex.TestView.ViewModels;

namespace Torlanex.TestView.RightContent
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CommandTypeAttribute : Attribute
    {
        public CommandTypeAttribute(CommandType type)
        {
            Type = type;
        }

        public CommandType Type
        {
            get;
            set;
        }
    }
}
