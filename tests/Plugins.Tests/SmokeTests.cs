using System.Xml;
using ALVORIA.LormeLix;
using Xunit;

namespace Plugins.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void CreateXmlAddsPagingAttributes()
        {
            var xml = Helper.CreateXml("<fetch><entity name='account'/></fetch>", "c1", 2, 0);
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            Assert.Equal("c1", doc.DocumentElement.GetAttribute("paging-cookie"));
            Assert.Equal("2", doc.DocumentElement.GetAttribute("page"));
        }
    }
}
