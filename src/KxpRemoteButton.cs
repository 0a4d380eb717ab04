namespace Commander_Receiver
{
    /// <summary>
    /// Represents buttons located on control panels within Jeppesen Simulator to which
    /// remote buttons and similar types of simulator switches can be mapped.
    /// </summary>
    public class KxpRemoteButton
    {
        /// <summary>
        /// Refers to the state of the button. If ValueSet has not been set to either true or false
        /// this value is irrelevant.
        /// </summary>
        private object m_Value;
        /// <summary>
        /// Specifies an internal object, specified in the KXP file, for communication with the KxpDevice.
        /// This is usually the object name minus the refid segment on the end as this cannot be known
        /// between different Jeppesen versions. To be located, the object name is extracted and matched
        /// with the end of the object name specified in the KxpFileMap file. 
        /// </summary>
        internal string ObjectName { get; set; }

        /// <summary>
        /// Specifies the name of the function in the Object to invoke to perform the action
        /// of clicking the button.
        /// </summary>
        internal string ClickFunctionName { get; set; }

        /// <summary>
        /// Refers to the name of the property to be set to enable or disable the button.
        /// </summary>
        internal string PropertyName
        {
            // Enabling by property reuses the click name, so a button built with a property name
            // as its click name serves both roles.
            get { return ClickFunctionName; }
        }
        /// <summary>
        /// Specifies the name of the function in the Object to invoke to perform the action
        /// of enabling or disabling the button.
        /// </summary>
        internal string EnableFunctionName { get; set; }

        /// <summary>
        /// Specifies whether commands will be sent to the remote button object or not. This is
        /// set when Value is set to a non-null value.
        /// </summary>
        internal bool ValueSet { get; private set; }
        /// <summary>
        /// If ValueSet is set, this refers to the state of the button, either true or false.
        /// </summary>
        internal object Value
        {
            get { return m_Value; }
            set
            {
                m_Value = value;
                // Any non-null value marks the state as set, including false; assigning null
                // clears it again.
                ValueSet = null != value;
            }
        }

        /// <summary>
        /// Constructor which uses default settings for the functions which perform the buttons
        /// actions.
        /// </summary>
        /// <param name="objectName">The object name on which button actions will be performed.</param>
        internal KxpRemoteButton(string objectName)
        {
            // Stored as given; locating the simulator object matches this against the end of the
            // full name in the map file.
            ObjectName         = objectName;
            ClickFunctionName  = "PerformClick";
            EnableFunctionName = "Enabled";
        }

        /// <summary>
        /// Constructor which specifies the action to be performed when the button is clicked.
        /// </summary>
        /// <param name="objectName">The name of the object for the button.</param>
        /// <param name="clickFunctionName">The name of the action to be performed when the button is clicked.</param>
        internal KxpRemoteButton(string objectName, string clickFunctionName)
        {
            ObjectName         = objectName;
            ClickFunctionName  = clickFunctionName;
            EnableFunctionName = "Enabled";
        }

        /// <summary>
        /// Constructor which specifies both the click and enable action names for the button.
        /// </summary>
        /// <param name="objectName">The name of the object for the button.</param>
        /// <param name="clickFunctionName">The name of the action to be performed when the button is clicked.</param>
        /// <param name="enableFunctionName">The action performed to enable or disable the button.</param>
        internal KxpRemoteButton(string objectName, string clickFunctionName, string enableFunctionName)
        {
            ObjectName         = objectName;
            ClickFunctionName  = clickFunctionName;
            EnableFunctionName = enableFunctionName;
        }
    }
}
