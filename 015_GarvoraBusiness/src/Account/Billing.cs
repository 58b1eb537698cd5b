/*
 * Account enumerations; PlanAction holds the values that AccountFormat.ActionFor returns for a
 * plan.
 */
namespace Garvora.Business.Account;

public enum CompanyCheckKind { Completed, Setup, Unknown }

public enum CompanyGate { Skip, Wait, Ask, AskUncertain }

public enum PlanAction { None, Current, Subscribe }
