/*
 * Checks ValidationSchema.validate against a one-element schema whose Poliza element requires an
 * int Num attribute. A valid document gives no error, and an invalid one gets a message for each
 * problem.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Validator.Base;
using Xunit;

public class ValidationSchemaTests
{
    const string Xsd =
        "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'>" +
        "<xs:element name='Poliza'><xs:complexType>" +
        "<xs:attribute name='Num' type='xs:int' use='required'/>" +
        "</xs:complexType></xs:element></xs:schema>";

    static XmlSchemaSet Schemas()
    {
        var set = new XmlSchemaSet();
        // A null target namespace matches the unqualified Poliza element, and each call builds a
        // fresh set.
        set.Add(null, XmlReader.Create(new StringReader(Xsd)));
        return set;
    }

    [Fact]
    public void ValidDocumentGivesNoErrors()
    {
        var response = new ValidationSchema(XDocument.Parse("<Poliza Num='7'/>"), Schemas()).validate();
        Assert.False(response.HasError);
        Assert.Empty(response.ErrorMessage);
    }

    [Fact]
    public void InvalidDocumentCollectsEachError()
    {
        var response = new ValidationSchema(XDocument.Parse("<Poliza Num='x' Extra='1'/>"), Schemas()).validate();
        // Num='x' fails the int type and Extra is undeclared, so the two messages show that
        // validation continues past the first error.
        Assert.Equal(2, response.ErrorMessage.Count);
    }
}
