/*
 * Records listing per-app requests, each with a status and an option.
 */
namespace GameControl;

public record DisplayRequest(string App, string Status, string Option);
public record RequestStatus(DisplayRequest[] Requests);
