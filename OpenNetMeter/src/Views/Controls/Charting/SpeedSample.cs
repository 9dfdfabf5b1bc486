/*
 * Value-type snapshot of download and upload rates in bytes per second.
 */
namespace OpenNetMeter.Views.Controls.Charting;

public readonly record struct SpeedSample(long DownloadBytesPerSecond, long UploadBytesPerSecond);
