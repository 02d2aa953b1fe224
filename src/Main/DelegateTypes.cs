using Crestron.SimplSharp;

namespace YamahaRivage.Main
{
  //Void
  public delegate void DelegateNoParameter();

  //Short
  public delegate void DelegateShort(short value);

  //Ushort - Short
  public delegate void DelegateUshortShort(ushort channel, short value);

  //Short - Short
  public delegate void DelegateDoubleShort(short channel, short value);

  //Ushort - Ushort
  public delegate void DelegateDoubleUshort(ushort channel, ushort value);

  //Ushort, Ushort, Short
  public delegate void DelegateDoubleUshortShort(ushort channel, ushort bus, short value);

  //Ushort, Ushort, Ushort
  public delegate void DelegateTripleUshort(ushort channel, ushort bus, ushort value);

  //Ushort
  public delegate void DelegateUshort(ushort value);

  //String
  public delegate void DelegateString(SimplSharpString value);
}
