/*
 * Holds the SSCC request timeout in seconds, 10 by default. Initialize passes it through
 * WebAPI.CheckTimeOut, writes the result back here, and derives the millisecond SSCCTimeOut from
 * it.
 */
using System.ComponentModel;

namespace Alnotor.Connectivity.CyveRia
{
    public partial class CyveRia
    {
        private int _getSSCCTimeOut;

        public CyveRia()
        {
            _getSSCCTimeOut = 10;
        }

        [
        DisplayName("Тайм-аут запроса SSCC - кода(сек.)"),
        Description("Свойство определяет, таймаут запроса на получение SSCC - кода, передоваемого системой CyveRia. Значение указывается в секундах")
        ]
        public int GetSSCCTimeOut
        {
            get
            {
                return _getSSCCTimeOut;
            }
            set
            {
                _getSSCCTimeOut = value;
            }
        }
    }
}
