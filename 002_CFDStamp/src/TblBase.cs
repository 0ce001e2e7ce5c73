/*
 * An empty base type; subclasses such as TblQueue declare the column fields.
 */
namespace CFDStamp
{
    public class TblBase
    {        
        public TblBase()
        {

        }        
    }
}
