namespace SolriLio {
  // one line of the device's playlist; Nr is its 1-based position
  class Station {
    public int Nr;
    public string Name, Url, Group;
  }
}
