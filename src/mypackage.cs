// The per-frame state that sendData sends as JSON.
public class mypackage
{
    public float t;
    public bool r;
    public float eX;
    public float eZ;
    public bool eLeft;
    public bool eMoves;
    public float eGA;
    public int val;
}
