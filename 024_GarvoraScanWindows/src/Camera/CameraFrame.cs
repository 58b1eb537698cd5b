/*
 * Carries one camera image as a byte buffer together with its width, height and row stride.
 */
namespace Garvora.Scan.Windows.Camera;

public sealed record CameraFrame(byte[] Bgra, int Width, int Height, int Stride);
