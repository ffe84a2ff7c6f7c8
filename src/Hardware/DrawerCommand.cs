namespace LanlaRo.Hardware;

public static class DrawerCommand
{
    // ESC p m t1 t2
    public static byte[] Build(int pin)
    {
        // Pin 5 sets m to 1; any other value drives pin 2.
        byte m = pin == 5 ? (byte)0x01 : (byte)0x00;
        return new byte[] { 0x1B, (byte)'p', m, 25, 250 };
    }
}
