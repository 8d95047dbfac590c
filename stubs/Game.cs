// Stand-in for the game's own classes (its Assembly-CSharp.dll): SuperController, whose
// handlers the game calls when it removes an atom, and Atom with its type. The example host
// plays the game's part.
public class SuperController
{
    public delegate void OnAtomRemoved(Atom atom);

    public static SuperController singleton;
    public OnAtomRemoved onAtomRemovedHandlers;
}

public class Atom
{
    public string type;
}
