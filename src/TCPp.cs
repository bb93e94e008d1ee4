using System;

// One message between the two players: the first character of str says what it is.
[Serializable]
public class TCPp
{
    public string str;
}
