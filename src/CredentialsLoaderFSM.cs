/*
 * Drives a board's command-line session through a hierarchical state machine: it asks for the
 * setup CLI, sends the desired SSID and password, saves them, then keeps probing that the board
 * still answers. The owner stores each received line in reply and calls DispatchEvent(DO). The
 * other events stand for PPP traffic and timer expiries, and some enter methods restart the
 * owner's timers through _loader. Every transition is an exit method, which sets stateId to the
 * parent state, followed by an enter method, which sets stateId and sends that state's command.
 * Before Start, stateId defaults to ROOT, which DispatchEvent ignores.
 */
using static WifiCredentialsLoader.WifiCredentialsLoader;
using WifiCredentialsLoader;
using TestWinFormUI;
using System.Diagnostics;

public class CredentialsLoaderFSM {

/// <summary>
/// DO handlers examine reply, so the caller must set reply before dispatching DO.
/// </summary>
public enum EventId {
    DO,
    POLL_DELAY,
    PPP_TRAFFIC_TIMEOUT,
    RESPONSE_TIMEOUT,
    TRAFFIC_PPP,
};

/// <summary>
/// Equals the number of EventId members (five) and has to be kept in step with the enum by hand.
/// </summary>
public const int EventIdCount = 5;

/// <summary>
/// IN_CLI is the parent of AWAIT_PASSWORD_OK, AWAIT_SAVE_OK, AWAIT_SSID_OK, SAVE, SET_PASSWORD and
/// SET_SSID, whose exit methods return to IN_CLI; the other states exit straight to ROOT.
/// </summary>
public enum StateId {
    ROOT,
    BOARD_IN_PPP_MODE,
    DISCONNECTED,
    IN_CLI,
    AWAIT_PASSWORD_OK,
    AWAIT_SAVE_OK,
    AWAIT_SSID_OK,
    SAVE,
    SET_PASSWORD,
    SET_SSID,
    STILL_CONNECTED_CHECK,
    STILL_CONNECTED_DELAY,
};

/// <summary>
/// Twelve, matching the StateId members.
/// </summary>
public const int StateIdCount = 12;

/// <summary>
/// Only enter and exit methods write this; between an exit and the following enter it briefly holds
/// the parent (IN_CLI or ROOT).
/// </summary>
public StateId stateId;

// Local event variables
public string reply { get; set; } = "";
/// <summary>
/// Used both to build the command and the expected echo, so changing it between sending and the
/// echo stops the echo from matching until a RESPONSE_TIMEOUT restarts from DISCONNECTED.
/// </summary>
public string passDesired { get; set; } = "";
/// <summary>
/// Same rule as passDesired, for the SSID command and its echo.
/// </summary>
public string ssidDesired { get; set; } = "";

// Constructor
public CredentialsLoaderFSM() {
}

/// <summary>
/// Entering DISCONNECTED sends the enter-CLI command at once through send, so _loader must already
/// be set by the constructor that takes the loader.
/// </summary>
public void Start() {
    ROOT_enter();
    DISCONNECTED_enter();
}

/// <summary>
/// The current state picks which events it handles; any event not listed for that state is dropped
/// with no effect, and ROOT has no case at all.
/// </summary>
public void DispatchEvent( EventId eventId ) {
    switch ( stateId ) {

        case StateId.BOARD_IN_PPP_MODE :
            switch ( eventId ) {
                case EventId.PPP_TRAFFIC_TIMEOUT: BOARD_IN_PPP_MODE_ppp_traffic_timeout();
                    break;
                case EventId.TRAFFIC_PPP: BOARD_IN_PPP_MODE_traffic_ppp();
                    break;
                case EventId.DO: BOARD_IN_PPP_MODE_do();
                    break;
                // Ignore POLL_DELAY or RESPONSE_TIMEOUT
                // Not using TRAFFIC_NON_PPP
            }
            break;

        case StateId.DISCONNECTED :
            switch ( eventId ) {
                case EventId.RESPONSE_TIMEOUT: DISCONNECTED_response_timeout();
                    break;
                case EventId.TRAFFIC_PPP: DISCONNECTED_traffic_ppp();
                    break;
                case EventId.DO: DISCONNECTED_do();
                    break;
                // Ignore POLL_DELAY or PPP_TRAFFIC_TIMEOUT
                // Not using TRAFFIC_NON_PPP
            }
            break;

        case StateId.IN_CLI:
            switch ( eventId ) {
                case EventId.RESPONSE_TIMEOUT: IN_CLI_response_timeout();
                    break;
                // Ignore all other events
                // Not using TRAFFIC_NON_PPP
            }
            break;

        case StateId.AWAIT_PASSWORD_OK:
            switch ( eventId ) {
                case EventId.DO: AWAIT_PASSWORD_OK_do();
                    break;
                // Each IN_CLI substate shares IN_CLI's timeout handling, so a missing echo or OK
                // at any step restarts the session from DISCONNECTED.
                case EventId.RESPONSE_TIMEOUT: IN_CLI_response_timeout();
                    break;
                // Ignore all other events
                // Not using TRAFFIC_NON_PPP
            }
            break;

        case StateId.AWAIT_SAVE_OK:
            switch ( eventId ) {
                case EventId.DO: AWAIT_SAVE_OK_do();
                    break;
                case EventId.RESPONSE_TIMEOUT: IN_CLI_response_timeout();
                    break;
                // Ignore all other events
                // Not using TRAFFIC_NON_PPP
            }
            break;

        case StateId.AWAIT_SSID_OK:
            switch ( eventId ) {
                case EventId.DO: AWAIT_SSID_OK_do();
                    break;
                case EventId.RESPONSE_TIMEOUT: IN_CLI_response_timeout();
                    break;
                // Ignore all other events
                // Not using TRAFFIC_NON_PPP
            }
            break;

        case StateId.SAVE:
            switch ( eventId ) {
                case EventId.DO: SAVE_do();
                    break;
                case EventId.RESPONSE_TIMEOUT: IN_CLI_response_timeout();
                    break;
                // Ignore all other events
                // Not using TRAFFIC_NON_PPP
            }
            break;

        case StateId.SET_PASSWORD:
            switch ( eventId ) {
                case EventId.DO: SET_PASSWORD_do();
                    break;
                case EventId.RESPONSE_TIMEOUT: IN_CLI_response_timeout();
                    break;
                // Ignore all other events
                // Not using TRAFFIC_NON_PPP
            }
            break;

        case StateId.SET_SSID:
            switch ( eventId ) {
                case EventId.DO: SET_SSID_do();
                    break;
                case EventId.RESPONSE_TIMEOUT: IN_CLI_response_timeout();
                    break;
                // Ignore all other events
                // Not using TRAFFIC_NON_PPP
            }
            break;

        case StateId.STILL_CONNECTED_CHECK:
            switch ( eventId ) {
                case EventId.DO: STILL_CONNECTED_CHECK_do();
                    break;
                // A timeout while probing drops back to DISCONNECTED, which resends the enter-CLI
                // command.
                case EventId.RESPONSE_TIMEOUT: STILL_CONNECTED_CHECK_response_timeout();
                    break;
                // Ignore all other events
                // Not using TRAFFIC_NON_PPP
            }
            break;

        case StateId.STILL_CONNECTED_DELAY:
            switch ( eventId ) {
                // Only the poll-delay expiry leaves this state; replies and timeouts are ignored
                // while waiting.
                case EventId.POLL_DELAY: STILL_CONNECTED_DELAY_poll_delay();
                    break;
                // Ignore all other events
                // Not using TRAFFIC_NON_PPP
            }
            break;

    } // end of switch( stateId )
} // end of DispatchEvent


/// <summary>
/// Calls the current state's exit method until stateId equals desiredState; each exit moves up one
/// level, e.g. SET_PASSWORD to IN_CLI, then IN_CLI to ROOT. If ROOT is reached first, the default
/// case returns instead of looping.
/// </summary>
private void ExitUpToStateHandler( StateId desiredState ) {
    while( stateId != desiredState ) {
        switch( stateId ) { // states from bottom up order
            case StateId.BOARD_IN_PPP_MODE         : BOARD_IN_PPP_MODE_exit() ;  break ;
            case StateId.DISCONNECTED              : DISCONNECTED_exit() ;  break ;
            case StateId.IN_CLI                    : IN_CLI_exit() ;  break ;
            case StateId.AWAIT_PASSWORD_OK         : AWAIT_PASSWORD_OK_exit() ;  break ;
            case StateId.AWAIT_SAVE_OK             : AWAIT_SAVE_OK_exit() ;  break ;
            case StateId.AWAIT_SSID_OK             : AWAIT_SSID_OK_exit() ;  break ;
            case StateId.SAVE                      : SAVE_exit() ;  break ;
            case StateId.SET_PASSWORD              : SET_PASSWORD_exit() ;  break ;
            case StateId.SET_SSID                  : SET_SSID_exit() ;  break ;
            case StateId.STILL_CONNECTED_CHECK     : STILL_CONNECTED_CHECK_exit() ;  break ;
            case StateId.STILL_CONNECTED_DELAY     : STILL_CONNECTED_DELAY_exit() ;  break ;
            default                                : return ;

        } // end of switch( stateId )
    } // end of while( stateId != desiredState )
} // end of ExitUpToStateHandler( StateId desiredState )


private void ROOT_enter() {
    stateId = StateId.ROOT;

    // No 'InitialState' pseudostate transactions at 'Root' level
} // end of ROOT_enter

/// <summary>
/// The PPP-packet timeout restarts on every entry, and TRAFFIC_PPP and DO both re-enter this state,
/// so each of them pushes that timeout back.
/// </summary>
private void BOARD_IN_PPP_MODE_enter() {
    stateId = StateId.BOARD_IN_PPP_MODE;
    resetPPPPacketTimeout() ;
} // end of BOARD_IN_PPP_MODE_enter

private void BOARD_IN_PPP_MODE_exit() {
    stateId = StateId.ROOT;
} // end of BOARD_IN_PPP_MODE_exit

private void BOARD_IN_PPP_MODE_do() {
    BOARD_IN_PPP_MODE_exit();
    resetPPPPacketTimeout() ;
    BOARD_IN_PPP_MODE_enter(); 
} // end of BOARD_IN_PPP_MODE_do

/// <summary>
/// When the PPP-packet timeout fires, the machine goes to DISCONNECTED and the enter-CLI command is
/// sent again.
/// </summary>
private void BOARD_IN_PPP_MODE_ppp_traffic_timeout() {
    BOARD_IN_PPP_MODE_exit();
    DISCONNECTED_enter(); 
} // end of BOARD_IN_PPP_MODE_ppp_traffic_timeout

private void BOARD_IN_PPP_MODE_traffic_ppp() {
    BOARD_IN_PPP_MODE_exit();
    BOARD_IN_PPP_MODE_enter(); 
} // end of BOARD_IN_PPP_MODE_traffic_ppp

/// <summary>
/// Entry always sends the enter-CLI command, so each self-transition on RESPONSE_TIMEOUT resends
/// it.
/// </summary>
private void DISCONNECTED_enter() {
    stateId = StateId.DISCONNECTED;
    send( CMD_ENTER_CLI );
} // end of DISCONNECTED_enter

private void DISCONNECTED_exit() {
    stateId = StateId.ROOT;
} // end of DISCONNECTED_exit

/// <summary>
/// Either ERR or OK counts as the board answering the enter-CLI command, so both lead into IN_CLI
/// and its initial substate; any other reply leaves the state unchanged.
/// </summary>
private void DISCONNECTED_do() {
    if ( reply == ERR ) {
        DISCONNECTED_exit();
        IN_CLI_enter();
        IN_CLI_InitialState_transition();
    }
    else if ( reply == OK ) {
        DISCONNECTED_exit();
        IN_CLI_enter();
        IN_CLI_InitialState_transition();
    }
} // end of DISCONNECTED_do

private void DISCONNECTED_response_timeout() {
    DISCONNECTED_exit();
    DISCONNECTED_enter();
} // end of DISCONNECTED_response_timeout

private void DISCONNECTED_traffic_ppp() {
    DISCONNECTED_exit();
    BOARD_IN_PPP_MODE_enter() ;
} // end of DISCONNECTED_traffic_ppp

private void IN_CLI_enter() {
    stateId = StateId.IN_CLI;
} // end of IN_CLI_enter

private void IN_CLI_exit() {
    stateId = StateId.ROOT;
} // end of IN_CLI_exit

/// <summary>
/// Serves IN_CLI and all its substates: unwinds through their exit methods to ROOT, then re-enters
/// DISCONNECTED, which sends enter-CLI again.
/// </summary>
private void IN_CLI_response_timeout() {
    ExitUpToStateHandler( StateId.ROOT );
    DISCONNECTED_enter();
} // end of IN_CLI_response_timeout

/// <summary>
/// The initial substate is SET_SSID, so reaching the CLI immediately sends the SSID command.
/// </summary>
private void IN_CLI_InitialState_transition() {
    SET_SSID_enter();
} // end of IN_CLI_InitialState_transition

private void AWAIT_PASSWORD_OK_enter() {
    stateId = StateId.AWAIT_PASSWORD_OK;
} // end of AWAIT_PASSWORD_OK_enter

private void AWAIT_PASSWORD_OK_exit() {
    stateId = StateId.IN_CLI;
} // end of AWAIT_PASSWORD_OK_exit

/// <summary>
/// Waits for OK after the password echo; any other reply is ignored until a timeout.
/// </summary>
private void AWAIT_PASSWORD_OK_do() {
    if ( reply == OK ) {
        AWAIT_PASSWORD_OK_exit();
        SAVE_enter();
    }
} // end of AWAIT_PASSWORD_OK_do

private void AWAIT_SAVE_OK_enter() {
    stateId = StateId.AWAIT_SAVE_OK;
} // end of AWAIT_SAVE_OK_enter

private void AWAIT_SAVE_OK_exit() {
    stateId = StateId.IN_CLI;
} // end of AWAIT_SAVE_OK_exit

/// <summary>
/// Once save is acknowledged, the machine leaves IN_CLI entirely by exiting to ROOT and starts the
/// probe loop.
/// </summary>
private void AWAIT_SAVE_OK_do() {
    if ( reply == OK ) {
        ExitUpToStateHandler( StateId.ROOT );
        STILL_CONNECTED_CHECK_enter();
    }
} // end of AWAIT_SAVE_OK_do

private void AWAIT_SSID_OK_enter() {
    stateId = StateId.AWAIT_SSID_OK;
} // end of AWAIT_SSID_OK_enter

private void AWAIT_SSID_OK_exit() {
    stateId = StateId.IN_CLI;
} // end of AWAIT_SSID_OK_exit

private void AWAIT_SSID_OK_do() {
    if ( reply == OK ) {
        AWAIT_SSID_OK_exit();
        SET_PASSWORD_enter();
    }
} // end of AWAIT_SSID_OK_do

private void SAVE_enter() {
    stateId = StateId.SAVE;
    send( CMD_SAVE );
} // end of SAVE_enter

private void SAVE_exit() {
    stateId = StateId.IN_CLI;
} // end of SAVE_exit

/// <summary>
/// The board's echo of the command text, here "save", is what moves on to waiting for OK.
/// </summary>
private void SAVE_do() {
    if ( reply == CMD_SAVE ) {
        SAVE_exit();
        AWAIT_SAVE_OK_enter();
    }
} // end of SAVE_do

/// <summary>
/// E.g. passDesired "abc" sends CMD_SET_PASS + "abc" plus "\r\n"; the echo must equal CMD_SET_PASS
/// + "abc" with no line ending.
/// </summary>
private void SET_PASSWORD_enter() {
    stateId = StateId.SET_PASSWORD;
    send( CMD_SET_PASS + passDesired );
} // end of SET_PASSWORD_enter

private void SET_PASSWORD_exit() {
    stateId = StateId.IN_CLI;
} // end of SET_PASSWORD_exit

private void SET_PASSWORD_do() {
    if ( reply == CMD_SET_PASS + passDesired  ) {
        SET_PASSWORD_exit();
        AWAIT_PASSWORD_OK_enter();
    }
} // end of SET_PASSWORD_do

private void SET_SSID_enter() {
    stateId = StateId.SET_SSID;
    send( CMD_SET_SSID + ssidDesired );
} // end of SET_SSID_enter

private void SET_SSID_exit() {
    stateId = StateId.IN_CLI;
} // end of SET_SSID_exit

/// <summary>
/// Each command is a two-step handshake: first the echoed command here, then OK in the await state.
/// </summary>
private void SET_SSID_do() {
    if ( reply == CMD_SET_SSID + ssidDesired  ) {
        SET_SSID_exit();
        AWAIT_SSID_OK_enter();
    }
} // end of SET_SSID_do

/// <summary>
/// Sends the enter-CLI command again as a probe.
/// </summary>
private void STILL_CONNECTED_CHECK_enter() {
    stateId = StateId.STILL_CONNECTED_CHECK;
    send( CMD_ENTER_CLI );
} // end of STILL_CONNECTED_CHECK_enter

private void STILL_CONNECTED_CHECK_exit() {
    stateId = StateId.ROOT;
} // end of STILL_CONNECTED_CHECK_exit

/// <summary>
/// Only ERR moves on to the poll delay; OK or any other reply is ignored, so the state then waits
/// for RESPONSE_TIMEOUT.
/// </summary>
private void STILL_CONNECTED_CHECK_do() {
    if ( reply == ERR ) {
        STILL_CONNECTED_CHECK_exit();
        STILL_CONNECTED_DELAY_enter();
    }
} // end of STILL_CONNECTED_CHECK_do

private void STILL_CONNECTED_CHECK_response_timeout() {
    STILL_CONNECTED_CHECK_exit();
    DISCONNECTED_enter();
} // end of STILL_CONNECTED_CHECK_response_timeout

/// <summary>
/// Restarting the poll delay makes its expiry send the next probe, giving a probe-wait-probe loop
/// while the board keeps replying ERR.
/// </summary>
private void STILL_CONNECTED_DELAY_enter() {
    stateId = StateId.STILL_CONNECTED_DELAY;
    resetPollDelay() ;
} // end of STILL_CONNECTED_DELAY_enter

private void STILL_CONNECTED_DELAY_exit() {
    stateId = StateId.ROOT;
} // end of STILL_CONNECTED_DELAY_exit

private void STILL_CONNECTED_DELAY_poll_delay() {
    STILL_CONNECTED_DELAY_exit();
    STILL_CONNECTED_CHECK_enter();
} // end of STILL_CONNECTED_DELAY_poll_delay

/// <summary>
/// Debug name for a state; values outside the enum give "?".
/// </summary>
public static string StateIdToString( StateId id ) {
    switch ( id ) {
        case StateId.ROOT                       : return "ROOT";
        case StateId.BOARD_IN_PPP_MODE          : return "BOARD_IN_PPP_MODE";
        case StateId.DISCONNECTED               : return "DISCONNECTED";
        case StateId.IN_CLI                     : return "IN_CLI";
        case StateId.AWAIT_PASSWORD_OK          : return "AWAIT_PASSWORD_OK";
        case StateId.AWAIT_SAVE_OK              : return "AWAIT_SAVE_OK";
        case StateId.AWAIT_SSID_OK              : return "AWAIT_SSID_OK";
        case StateId.SAVE                       : return "SAVE";
        case StateId.SET_PASSWORD               : return "SET_PASSWORD";
        case StateId.SET_SSID                   : return "SET_SSID";
        case StateId.STILL_CONNECTED_CHECK      : return "STILL_CONNECTED_CHECK";
        case StateId.STILL_CONNECTED_DELAY      : return "STILL_CONNECTED_DELAY";

        default: return "?";
    }
} // end of StateIdToString

/// <summary>
/// Debug name for an event; values outside the enum give "?".
/// </summary>
public static string EventIdToString( EventId id ) {
    switch ( id ) {
        case EventId.DO                     : return "DO";
        case EventId.POLL_DELAY             : return "POLL_DELAY";
        case EventId.PPP_TRAFFIC_TIMEOUT    : return "PPP_TRAFFIC_TIMEOUT";
        case EventId.RESPONSE_TIMEOUT       : return "RESPONSE_TIMEOUT";
        case EventId.TRAFFIC_PPP            : return "TRAFFIC_PPP";

        default: return "?";
    }
} // end of EventIdToString


/// <summary>
/// The set commands end in a space, so the value follows directly after it.
/// </summary>
private const string ERR = "ERR";
private const string OK = "OK";
private const string UNEXPECTED_CLI_ENTER = "Unknown command: !#PuckSetupCli#!";
private const string CMD_ENTER_CLI = "!#PuckSetupCli#!";
private const string CMD_SET_SSID = "set SSID ";
private const string CMD_SET_PASS = "set PWD ";
private const string CMD_SAVE = "save";

// State-machine owner object -- see https://stackoverflow.com/questions/46417171/state-machine-external-action-handler

WifiCredentialsLoader.WifiCredentialsLoader _loader;

public CredentialsLoaderFSM( WifiCredentialsLoader.WifiCredentialsLoader loader ) {
    _loader = loader; // State machine owner object
}

/// <summary>
/// Appends CR LF to each command, e.g. send("save") writes "save\r\n" through the owner.
/// </summary>
private void send( string textToSend ) {
    _loader.SendTextOut( $"{textToSend}\r\n" );
} // end of send

private void displayAlert() {
    Trace.WriteLine( $"Displaying alert" );
} // end of displayAlert

private void resetPPPPacketTimeout() {
    _loader.ResetPppPacketTimeout();
}

private void resetPollDelay() {
    _loader.ResetPollDelay();
}
} // end of class CredentialsLoaderFSM
