using System;
using System.Collections.Generic;
using System.Text;

namespace ixviLor
{
    class MyData : Dictionary<string, string>
    {

        /// <summary>
        /// Accronym reader stream. This method takes a string pointer with 
        /// the reader streamed data and returns a MyData instance.
        /// 
        /// Alien streamed data has the following format:
        ///			[key1]value1 | [key2]value2 | ...
        /// </summary>
        /// <param name="sData"></param>
        /// <returns></returns>
        internal static MyData Parse(string sData) 
        {

	        if (sData == null) return null;

	        MyData d = new MyData();

	        // check for weird boundry cases
	        if (sData.Trim().Equals("") || sData.IndexOf("[") == -1 || sData.IndexOf("]") == -1) 
	        {
		        return d;  // returns empty hash
	        }

	        string[] fields1 = sData.Split(new char[]{'|'});
	        for (int i = 0; i < fields1.Length; i++) 
	        {

		        string sField = fields1[i].Trim();

		        int start = sField.IndexOf("[");
		        int end = sField.IndexOf("]");

		        // check for weird boundry cases
		        if (end - start > 1 && sField.Length > end) 
		        {
			        string key = sField.Substring(start + 1, end - start - 1).Trim();
			        string value = sField.Substring(end + 1).Trim();

			        if (!d.ContainsKey(key)) 
			        {
				        d.Add(key, value);
			        }
		        }

	        }

	        // return hash.
	        return d;

        }

        // Generates a string representation of this MyData.
        public override string ToString()
        {
            string returnString = string.Empty;

            if (this.Count > 0)
            {
                StringBuilder buffer = new StringBuilder();
                foreach (string strKey in this.Keys)
                {
                    buffer.Append(" | [" + strKey + "] " + this[strKey]);
                }
                returnString = buffer.ToString().Substring(3);
            }

            return returnString;
        }

    }

}
