/*
 * Lets an enum be shown and edited as text through its DescriptionAttribute labels, falling back
 * to member names. ConvertTo turns a member into its label, and ConvertFrom turns a label or a
 * name back into the member.
 */
using System;
using System.ComponentModel;

namespace QuaraTix
{
    public class EnumTypeConverter : EnumConverter
    {
        /// <summary>
        /// Kept so that both directions can reflect over the enum's fields.
        /// </summary>
        private Type _enumType;
        public EnumTypeConverter(Type type) : base(type)
        {
            _enumType = type;
        }

        /// <summary>
        /// Only string is offered as a target, so ConvertTo is written for string output alone.
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
        {
            return destType == typeof(string);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            // The value must match a single named member, because its name is used to find the
            // field that carries the attribute.
            System.Reflection.FieldInfo fi = _enumType.GetField(Enum.GetName(_enumType, value));
            DescriptionAttribute dna = (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));
            if (dna != null)
                return dna.Description;
            else
                return value.ToString();
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type srcType)
        {
            return srcType == typeof(string);
        }

        /// <summary>
        /// Labels are checked before names. For example, with a member Fast marked
        /// [Description("High speed")], the text "High speed" yields Fast, while "Fast" falls
        /// through to Enum.Parse.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            foreach (System.Reflection.FieldInfo fi in _enumType.GetFields())
            {
                DescriptionAttribute dna = (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));
                if ((dna != null) && ((string)value == dna.Description))
                    return Enum.Parse(_enumType, fi.Name);
            }
            // No label matched, so the text must be an exact member name; Enum.Parse throws
            // otherwise.
            return Enum.Parse(_enumType, (string)value);
        }
    }
}
