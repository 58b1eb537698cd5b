/*
 * Lead enumerations: channel read results, lead channels, action notices, lead states and write
 * outcomes.
 */
namespace Garvora.Business.Leads;

public enum ChannelRead { Ok, Denied, Failed }
public enum LeadChannel { Callback, Form, Popup, Message }
public enum LeadNotice { Done, Dismissed, Claimed, Released, Denied, DeniedMark, Failed, NotFound }
public enum LeadState { New, InWork, Done, Dismissed }
public enum LeadWrite { Ok, Denied, ClaimedByOther, Failed }
