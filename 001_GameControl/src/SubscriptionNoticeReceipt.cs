// Written by issue 6, "The tray's My game time window and its notices".
public sealed class SubscriptionNoticeReceipt(string path) { }
