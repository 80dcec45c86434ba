using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Xml.Linq;

namespace Abacus.SetupBootstrapper
{
    /// <summary>
    /// Turns missing XML nodes into InvalidOperationException, which InstallerModel.Start shows as
    /// error text.
    /// </summary>
    public static class XExtensions
    {
        /// <summary>
        /// Gets the element or throw an exception if the element does not exist.
        /// </summary>
        /// <param name="source">The element.</param>
        /// <param name="name">The name of the child element.</param>
        /// <returns>The element.</returns>
        public static XElement ElementOrThrow(this XContainer source, XName name)
        {
            // Allow ReSharper to help us with parameter checking and ensuring we never return null.
            // ReSharper disable AssignNullToNotNullAttribute
            // ReSharper disable ExceptionNotDocumented
            if (source == null)
                throw new ArgumentNullException("source");

            XElement result = source.Element(name);

            if (result == null)
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The element {0} could not be found. ", name));

            return result;
            // ReSharper restore ExceptionNotDocumented
            // ReSharper restore AssignNullToNotNullAttribute
        }

        /// <summary>
        /// Gets the attribute or an exception if the attribute is missing.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="name">The name.</param>
        /// <returns>An attribute.</returns>
        public static XAttribute AttributeOrThrow(this XElement element, XName name)
        {
            // Allow ReSharper to help us with parameter checking and ensuring we never return null.
            // ReSharper disable AssignNullToNotNullAttribute
            // ReSharper disable ExceptionNotDocumented
            if (element == null)
                throw new ArgumentNullException("element");

            XAttribute result = element.Attribute(name);

            if (result == null)
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The attribute {0} could not be found on {1}. ", name, element.Name));

            return result;
            // ReSharper restore ExceptionNotDocumented
            // ReSharper restore AssignNullToNotNullAttribute
        }
    }
}
