/*
 * Loads the XML and the schema named on the command line and prints each error and warning from
 * ValidationSchema.validate. It exits with 0 when valid, 1 when invalid and 2 on too few
 * arguments.
 */
using System;
using System.Xml.Linq;
using System.Xml.Schema;
using Validator.Base;

// Validates an XML file against an XSD: ValidatorBaseExample.exe <file.xml> <schema.xsd>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: ValidatorBaseExample.exe <file.xml> <schema.xsd>");
            return 2;
        }
        var schemas = new XmlSchemaSet();
        // A null target namespace makes the set take the schema's own targetNamespace.
        schemas.Add(null, args[1]);
        var response = new ValidationSchema(XDocument.Load(args[0]), schemas).validate();
        foreach (string error in response.ErrorMessage)
            Console.WriteLine("error: " + error);
        foreach (string warning in response.WarningMessage)
            Console.WriteLine("warning: " + warning);
        Console.WriteLine(response.HasError ? "invalid" : "valid");
        return response.HasError ? 1 : 0;
    }
}
