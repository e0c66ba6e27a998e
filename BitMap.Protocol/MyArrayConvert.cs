using System.ComponentModel;

namespace BitMap.Protocol
{
    /// <summary>
    /// Array expandable object converter: shows an array's cells as sub rows in the property grid.
    /// </summary>
    public class MyArrayConvert : ArrayConverter
    {
    }
}
