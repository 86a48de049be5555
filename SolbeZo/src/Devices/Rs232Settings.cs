/*
 * Serial line settings as a data transfer object, with enums whose numeric values match the real
 * parameters, such as 9600 baud or 8 data bits.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
namespace SolbeZo.Devices;

public class Rs232Settings
{
    public Rs232Settings() { }

    public class Dto
    {
        /// <summary>
        /// There is no initializer, so this defaults to n, the first enum member.
        /// </summary>
        public Parity Parity { get; set; }
        public Baudrate Baudrate { get; set; } = Baudrate.r9600;
        public DataBits DataBits { get; set; } = DataBits.b8;
        public StopBits StopBits { get; set; } = StopBits.b1;

        public Dto() { }
    }

    public enum Baudrate { r9600 = 9600, r38400 = 38400, r57600 = 57600, r115200 = 115200 }
    public enum DataBits { b8 = 8, b7 = 7 }
    public enum Parity { n, y }
    public enum StopBits { b1 = 1, b0 = 0 }
}
