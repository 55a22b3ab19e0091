 

/*
 * Declares enumerations for sample kinds, headset event kinds, device kinds, and symbol kinds such
 * as parentheses, numbers, operators and functions.
 */
namespace EEGlibrary {
    public enum SampleType { DERIVED, POWER, BOTH };
    public enum HeadSetEventType { INFO, POOR_SIGNAL, CONNECTION_OK, DISCONNECTED, HEADSET_FAILED, VALIDATING, GOOD_SAMPLE, BAD_SAMPLE };
    public enum DeviceType { HARDWARE, EMULATE, REPLAY_LOG, PIPE };
    public enum SymbolType { LP, RP, COMMA, NUMBER, OPER, VAR, FUNC1, FUNC2, FUNC3 }
}
