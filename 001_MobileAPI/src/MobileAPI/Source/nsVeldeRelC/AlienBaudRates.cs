/*
 * Keeps a physical serial baud rate and its index in SupportedValues as one pair in static fields,
 * guarded by a single lock so no caller sees them mismatched; setting either property updates
 * both, and rates outside the table throw.
 */
using System;

namespace ixviLor
{
	public class AlienBaudRates
	{
        private static int miPhysicalValue = 115200;
        private static int miAlienValue = 0;
        private static readonly object moPadLock = new object();

        public static readonly int[] SupportedValues = new int[] {115200, 57600, 38400, 19200, 9600 };

        public static Int32 PhysicalValue
        {
            get 
	        {
                int r;
		        lock (moPadLock)
		        {
			        r = miPhysicalValue;
		        }
                return r; 
	        }
            set 
	        {
		        lock (moPadLock)
		        {
			        setValues (value);
		        }
	        }
        }

        /// <summary>
        /// Callers hold moPadLock; a linear scan finds the index, so 38400 gives index 2, and a
        /// rate with no match leaves both fields unchanged before the exception is thrown.
        /// </summary>
        static void setValues(Int32 v)
        {
            bool bSet = false;
	        for (int ii = 0; ii < AlienBaudRates.SupportedValues.Length; ii++) 
	        {
		        if (v == AlienBaudRates.SupportedValues[ii]) 
		        {
			        miPhysicalValue = v;
			        miAlienValue = ii;
			        bSet = true;
			        break;
		        }
	        }
	        if (!bSet) 
	        {
		        throw new Exception ("Unsupported baud rate = " + v);
	        }
        }

        public static Int32 AlienValue
        {
            get 
	        {
                Int32 r;
		        lock (moPadLock)
		        {
			        r = miAlienValue;
		        }
                return r; 
	        }
            set 
	        {
		        lock (moPadLock)
		        {
			        if (value < 0) 
			        {
				        throw new Exception ("Invalid baud rate = " + value);
			        }
			        // Values 0 to 4 are taken as table indices; anything larger is treated as a
			        // physical rate, so 9600 sets index 4, while 5 throws as unsupported.
			        if (value < AlienBaudRates.SupportedValues.Length) 
			        {
				        miPhysicalValue = AlienBaudRates.SupportedValues[value];
				        miAlienValue = value;
			        }
			        else 
			        {
				        setValues (value);
			        }
		        }
	        }
        }

	}
}
