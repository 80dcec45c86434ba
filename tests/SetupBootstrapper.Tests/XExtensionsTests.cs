/*
 * Tests extension methods that fetch a required child element or attribute and throw if it is
 * missing. Both tests share one parsed manifest whose second Product is empty. They check the
 * found value, that the InvalidOperationException message holds the expanded name, and that a null
 * receiver throws ArgumentNullException.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Abacus.SetupBootstrapper.Tests
{
    public class XExtensionsTests
    {
        /// <summary>
        /// This must match the URI bound to the u prefix below, or no lookup would match.
        /// </summary>
        private static readonly XNamespace UpdateNs = XNamespace.Get("http://schemas.updates.example/2009/update");

        // A manifest read the way InstallerModel.Start reads it: Update, then Product by its Name attribute.
        private static readonly XDocument Manifest = XDocument.Parse(
            "<u:Update xmlns:u='http://schemas.updates.example/2009/update'>" +
            "<u:Product u:Name='QuanovelViewer.x64'><u:PackageUrl>https://host/a/b.msi</u:PackageUrl></u:Product>" +
            "<u:Product />" +
            "</u:Update>");

        [Fact]
        public void ElementOrThrow_ReturnsTheChildOrNamesTheMissingOne()
        {
            XElement product = Manifest.ElementOrThrow(UpdateNs + "Update").ElementOrThrow(UpdateNs + "Product");
            // The expected URL shows that the lookup returned the first Product.
            Assert.Equal("https://host/a/b.msi", (string)product.ElementOrThrow(UpdateNs + "PackageUrl"));

            var ex = Assert.Throws<InvalidOperationException>(() => product.ElementOrThrow(UpdateNs + "PatchUrl"));
            Assert.Contains("{http://schemas.updates.example/2009/update}PatchUrl", ex.Message);
            // The null is cast so the call binds to this extension method.
            Assert.Throws<ArgumentNullException>(() => ((XContainer)null).ElementOrThrow(UpdateNs + "Update"));
        }

        [Fact]
        public void AttributeOrThrow_ReturnsTheAttributeOrNamesItAndItsElement()
        {
            XElement[] products = Manifest.Root.Elements(UpdateNs + "Product").ToArray();
            // The attribute is written u:Name, so it is in UpdateNs and needs that namespace to
            // match.
            Assert.Equal("QuanovelViewer.x64", (string)products[0].AttributeOrThrow(UpdateNs + "Name"));

            // products[1] is the empty <u:Product />, which has no Name.
            var ex = Assert.Throws<InvalidOperationException>(() => products[1].AttributeOrThrow(UpdateNs + "Name"));
            Assert.Contains("{http://schemas.updates.example/2009/update}Name", ex.Message);
            Assert.Contains("on {http://schemas.updates.example/2009/update}Product", ex.Message);
            Assert.Throws<ArgumentNullException>(() => ((XElement)null).AttributeOrThrow(UpdateNs + "Name"));
        }
    }
}
