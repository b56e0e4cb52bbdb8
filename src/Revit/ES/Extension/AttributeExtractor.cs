using System;
using System.Reflection;

namespace Revit.ES.Extension
{
    public class AttributeExtractor<TAttribute> where TAttribute : Attribute
    {
        /// <summary>
        /// The attribute of type TAttribute on the member; throws when the member has none.
        /// </summary>
        public TAttribute GetAttribute(MemberInfo memberInfo)
        {
            var attribute = (TAttribute)Attribute.GetCustomAttribute(memberInfo, typeof(TAttribute));
            if (attribute == null)
                throw new InvalidOperationException($"{memberInfo.Name} has no {typeof(TAttribute).Name}.");

            return attribute;
        }
    }
}
