namespace Commander_Receiver.Node
{
    class EnumeratedNode : BaseNode
    {
        private readonly int m_Index;

        public EnumeratedNode( int index, object enumeratedObj )
        {
            m_Index    = index;
            Object     = enumeratedObj;

            Refresh();
        }

        public override void Refresh()
        {
            // For index 3 holding "abc", Text is "[3] {abc}" and Name is "[3]"; a null object
            // shows "(null)".
            Text = "[" + m_Index + "] {" +
                   (Object != null ? Object.ToString() : "(null)") + "}";
            Name = "[" + m_Index + "]";
        }
    }
}
