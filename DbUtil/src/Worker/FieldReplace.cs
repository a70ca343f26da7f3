using System.Collections.Generic;

namespace Worker
{
    /// <summary>
    /// How DbWorker.ExportTableByDefine rewrites one column: a positive _nMaxCharLength cuts the
    /// text to that length; -2 maps an ID through _valueReplace; -3 writes a boolean; -4 compares the
    /// value with the operators that key _valueReplace; any other value maps text through
    /// _valueReplace.
    /// </summary>
    public class FieldReplace
    {
        public int _nMaxCharLength;
        public Dictionary<object, object> _valueReplace;

        public FieldReplace(int nMaxCharLength, Dictionary<object, object> valueReplace)
        {
            _nMaxCharLength = nMaxCharLength;
            _valueReplace = valueReplace;
        }
    }
}
