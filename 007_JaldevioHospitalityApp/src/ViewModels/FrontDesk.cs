/*
 * Two enums: AuditStage runs Board, Confirm, Done; DeskAction defaults to None.
 */
namespace Jaldevio.Hospitality.App.ViewModels;

public enum AuditStage { Board, Confirm, Done }

public enum DeskAction { None, Overbook, DirtyRoom }
