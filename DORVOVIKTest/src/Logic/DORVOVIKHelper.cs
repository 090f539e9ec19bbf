/*
 * Static helpers for a WPF view and its models. Depth-first searches of the visual tree find a
 * Label by name, an element of a type by name or by tag, or visit every element of a type; each
 * search walks VisualTreeHelper children in order and returns the first pre-order match.
 * Reflection getters and setters read and write a model property by its name and report failure
 * through their return value instead of throwing. The class also holds the fixed conclusion
 * choices and a normaliser for report names.
 */
using System.Collections.Generic;

using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Reflection;

namespace MelviRix.Test.Logic
{
    public class DORVOVIKHelper
    {
        /// <summary>
        /// Conclusion choices for a picker, with values 0 to 3 in the order None, P, F, NA and
        /// display text from DORVOVIKSection.Convert.
        /// </summary>
        public static List<NameValuePair> ConclusionItems = new List<NameValuePair> { new NameValuePair(DORVOVIKSection.Convert(ConclusionTypes.None), 0),
                        new NameValuePair(DORVOVIKSection.Convert(ConclusionTypes.P), 1),
                        new NameValuePair(DORVOVIKSection.Convert(ConclusionTypes.F), 2),
                        new NameValuePair(DORVOVIKSection.Convert(ConclusionTypes.NA), 3) };
        /// <summary>
        /// Pre-order search: each child is tested before its own descendants, and the first Label
        /// whose Name equals name is returned. A null root yields null.
        /// </summary>
        public static Label FindVisualChild(DependencyObject obj, string name)
        {
            if (obj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                {
                    var dep = VisualTreeHelper.GetChild(obj, i);
                    if (dep is Label && (dep as Label).Name == name)
                    {
                        return dep as Label;
                    }
                    var t = FindVisualChild(dep, name);
                    if (t != null)
                        return t as Label;
                }
            }
            return null;
        }

        /// <summary>
        /// 深度遍历方法
        /// </summary>
        /// <typeparam name="T">子节点类型</typeparam>
        /// <param name="obj">依赖对象</param>
        /// <param name="name">子节点对象名</param>
        /// <returns></returns>
        public static T GetChildObjectByName<T>(DependencyObject obj, string name) where T : FrameworkElement
        {
            DependencyObject child = null;
            T grandChild = null;
            //获得父元素元素的子元素的个数
            for (int i = 0; i <= VisualTreeHelper.GetChildrenCount(obj) - 1; i++)
            {
                child = VisualTreeHelper.GetChild(obj, i);
                //如果子元素是目标对象，则直接返回该对象
                if (child is T && (((T)child).Name == name | string.IsNullOrEmpty(name)))
                {
                    return (T)child;
                }
                else
                {
                    //不是目标对象，则试探该子元素是否还有下一级子元素，若有，则将递归调用，直到返回目标对象
                    grandChild = GetChildObjectByName<T>(child, name);
                    if (grandChild != null)
                        return grandChild;
                }
            }
            return null;
        }

        public static T GetChildObjectByTag<T>(DependencyObject obj, string tag) where T : FrameworkElement
        {
            DependencyObject child = null;
            T grandChild = null;
            //获得父元素元素的子元素的个数
            for (int i = 0; i <= VisualTreeHelper.GetChildrenCount(obj) - 1; i++)
            {
                child = VisualTreeHelper.GetChild(obj, i);
                //如果子元素是目标对象，则直接返回该对象
                if (child is T && ((T)child).Tag != null && ((T)child).Tag.ToString() == tag)
                {
                    return (T)child;
                }
                else
                {
                    //不是目标对象，则试探该子元素是否还有下一级子元素，若有，则将递归调用，直到返回目标对象
                    grandChild = GetChildObjectByTag<T>(child, tag);
                    if (grandChild != null)
                        return grandChild;
                }
            }
            return null;
        }
        /// <summary>
        /// Calls action on every T reached but does not search inside a match, so T elements nested
        /// under another T are never visited.
        /// </summary>
        public static void TraverseVisualChild<T>(DependencyObject obj, System.Action<T> action) where T:DependencyObject
        {
            if (obj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                {
                    var dep = VisualTreeHelper.GetChild(obj, i);
                    if(dep != null)
                    {
                        if (dep is T)
                        {
                            action((T)dep);
                        }
                        else
                        {
                            TraverseVisualChild(dep, action);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads a property by name as text. A missing property gives "", a null value also gives
        /// "" through Convert.ToString, and any exception, including a null obj, gives null.
        /// </summary>
        public static string GetModelValue(string FieldName, object obj)
        {
            try
            {
                string Value = "";
                PropertyInfo pi = obj.GetType().GetProperty(FieldName);
                if (pi != null)
                {
                    Value = System.Convert.ToString(pi.GetValue(obj, null));
                }
                return Value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing property or a null value gives false. A value that Convert.ToBoolean rejects,
        /// such as "yes", throws, is caught, and also gives false.
        /// </summary>
        public static bool GetModelBoolValue(string FieldName, object obj)
        {
            try
            {
                bool Value = false;
                PropertyInfo pi = obj.GetType().GetProperty(FieldName);
                if (pi != null)
                {
                    Value = System.Convert.ToBoolean(pi.GetValue(obj, null));
                }
                return Value;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Converts Value to the property's type before setting it, so "3" can be assigned to an
        /// int property. Returns true even when no property has that name, and false only when the
        /// conversion or the setter throws.
        /// </summary>
        public static bool SetModelValue(string FieldName, object Value, object obj)
        {
            try
            {
                PropertyInfo p = obj.GetType().GetProperty(FieldName);
                if (p != null)
                {
                    object val = System.Convert.ChangeType(Value, p.PropertyType);
                    p.SetValue(obj, val, null);
                }
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A property value that is not a byte array makes the cast throw, so the result is null,
        /// the same as for a missing property.
        /// </summary>
        public static byte[] GetModelByteArrayValue(string FieldName, object obj)
        {
            try
            {
                byte[] Value = null;
                PropertyInfo pi = obj.GetType().GetProperty(FieldName);
                if (pi != null)
                {
                    Value = (byte[])pi.GetValue(obj, null);
                }
                return Value;
            }
            catch
            {
                return null;
            }
        }
        public static bool SetModelByteArrayValue(string FieldName, byte[] Value, object obj)
        {
            try
            {
                PropertyInfo p = obj.GetType().GetProperty(FieldName);
                if (p != null)
                {
                    // A byte array is not IConvertible, so ChangeType passes it through only when
                    // the property type is exactly byte[]. Any other type throws, and the method
                    // returns false.
                    object val = System.Convert.ChangeType(Value, p.PropertyType);
                    p.SetValue(obj, val, null);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Swaps each ASCII period for a full-width one and leaves other characters untouched; for
        /// example, "1.5V" becomes "1．5V".
        /// </summary>
        public static string MakeReportNormalizeName(string name)
        {
            return name.Replace('.', '．');
        }
    }
    
}
