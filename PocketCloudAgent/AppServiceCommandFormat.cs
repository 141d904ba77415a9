/*
 * Holds an address string and a data string as public fields, with no behavior.
 */
using System;
using System.Xml.Serialization;

namespace PocketCloudAgent
{ 
    public class AppServiceCommandFormat
    {
        public String addr;
        public string data;                    
    }      
}
