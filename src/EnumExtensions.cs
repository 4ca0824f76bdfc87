/*
 * Looks up the DescriptionAttribute text of an enum value through reflection on the field that
 * carries the value's name, and returns null when there is no such text.
 */
namespace VeldaFen
{
    using System;

    /// <summary>
    /// Type safe enum extension methods
    /// </summary>
    static class EnumExtensions
    {
        public static String GetDescription(this Enum value)
        {
            var type = value.GetType();

            // Enum.GetName returns null for a value that matches no declared member, such as a
            // combination of flags, so such values yield null.
            var name = Enum.GetName(type, value);
            if (name != null)
            {
                var field = type.GetField(name);
                if (field != null)
                {
                    var attr = Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DescriptionAttribute)) as System.ComponentModel.DescriptionAttribute;
                    if (attr != null)
                    {
                        return attr.Description;
                    }
                }
            }

            return null;
        }
    }
}
