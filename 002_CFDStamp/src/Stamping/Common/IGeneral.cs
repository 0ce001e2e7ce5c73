/*
 * Contract for objects that fill their own data from an IDataReader.
 */
using System.Data;

namespace Stamping.Common
{
    public interface IGeneral
    {
        void FillData(IDataReader readerInfo);
    }
}
