namespace BelvobexTray;

// Written by issue 6, "The tray's My game time window and its notices".
sealed class StatusBrand(Image icon) : FlowLayoutPanel { }
