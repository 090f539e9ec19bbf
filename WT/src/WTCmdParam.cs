/*
 * Holds one device command as it is built: the numeric code, the set string and the query that
 * reads the result back, plus group, type and table index. The constructor zeroes the numbers and
 * empties the strings.
 */
namespace MelviRix.Driver
{
    public class WTCmdParam
    {
        public int commandValue;
        public string commandString;                            
        public int commandGroup 	;                        
        public int commandType		;                        
        public int codeIndex		;                        
        public string queriesResultCommand	;                
        public string strSettedVal;                     

        public WTCmdParam()	
        {
            commandValue = 0;
            commandString = "";
            commandGroup = 0;
            commandType = 0;
            codeIndex = 0;
            queriesResultCommand = "";
            strSettedVal = "";
        }
    }
}
