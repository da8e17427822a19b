using System.Windows;
using ImageProcessLib;
using Nero.Library;

namespace Elnolin.DeviceOperations
{
	/// <summary>
	/// Resize an image operation
	/// </summary>
	public class ResizeOperation: ImageEditOperation
	{
		/// <summary>
		/// The default constructor leaves these at false and a 0 by 0 size.
		/// </summary>
		private bool keepAspectRatio;
		private Size targetSize;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public ResizeOperation()
		{
		}

		/// <summary>
		/// Sets the target size
		/// </summary>
		/// <param name="keepAspectRatio">Whether to keep aspect ratio</param>
		/// <param name="targetSize">The targetSize size</param>
		public ResizeOperation(bool keepAspectRatio, Size targetSize)
		{
			this.keepAspectRatio = keepAspectRatio;
			this.targetSize = targetSize;
		}
		protected override INMImageOperation CreateOperation(INMImageManager image)
		{
			// The cast throws InvalidCastException if the factory returns a different operation
			// type.
			INMImageOperationResize operation = (INMImageOperationResize)ImageEditOperation.OperationFactory.CreateOperation("Image.Operation.Resize.{CAED5A4E-31D8-4c35-AB97-857102300D2C}");
			operation.KeepAspectRatio = this.keepAspectRatio;
			// Casting truncates fractional sizes toward zero, so 640.7 by 480.9 becomes 640 by
			// 480.
			operation.Resolution = new tagSIZE() { cx = (int)this.targetSize.Width, cy = (int)this.targetSize.Height };

			return operation;
		}
	}
}
