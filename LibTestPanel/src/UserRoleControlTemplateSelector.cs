/*
 * Picks a checkbox or radio-button template for RoleListBinding rows from their Status. "1" gives
 * a radio button, while "0" and any other value, including null, give a checkbox. Items of any
 * other type are passed to the base selector.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    public class UserRoleControlTemplateSelector : DataTemplateSelector
    {
        public DataTemplate CheckBoxTemplate { get; set; }
        public DataTemplate RadioButtonTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            RoleListBinding listBinding = item as RoleListBinding;
            if (listBinding != null)
            {
                switch (listBinding.Status)
                {
                    case "0":
                        return CheckBoxTemplate;
                    case "1":
                        return RadioButtonTemplate;
                    default:
                        return CheckBoxTemplate;
                }
            }
            return base.SelectTemplate(item, container);
        }
    }
}
