using ElviLor.Enc.Common;

using Rti.Utility;

namespace ElviLor.Enc.Net
{
    /// <summary>
    /// RTI NetworkCapture 인스턴스를 DDSManager의 수명 주기에 맞춰 관리하기 위한 래퍼입니다.
    /// 기본 RTI 객체는 Dispose 시 정리 로직이 없으므로 명시적으로 관리해 주어야 합니다.
    /// </summary>
    public class RtiNetworkCapture : DisposableBase
    {
        private readonly NetworkCapture _capture;

        /// <summary>
        /// Wrappers not yet disposed; capture is disabled when the last of them is.
        /// </summary>
        private static int _liveCount;

        /// <summary>
        /// The handle may be null; Pause, Resume and Dispose all tolerate that.
        /// </summary>
        internal RtiNetworkCapture(NetworkCapture capture) { _capture = capture; Interlocked.Increment(ref _liveCount); }

        /// <summary>
        /// 캡처를 일시 중지합니다.
        /// </summary>
        public void Pause() { _capture?.Pause(); }

        /// <summary>
        /// 캡처를 수행합니다.
        /// </summary>
        public void Resume() { _capture?.Resume(); }

        protected override void DisposeManagedResources()
        {
            // The capture handle is released before capture is disabled, so Disable never runs
            // while this capture is still live.
            _capture?.Dispose();
            // Capture is disabled globally, so only the last live wrapper disables it.
            if (Interlocked.Decrement(ref _liveCount) == 0)
            {
                NetworkCapture.Disable();
            }
        }

        /// <summary>
        /// Applies only to captures started after this call that pass no parameters of their own.
        /// </summary>
        public static void SetDefaultParams(RtiNetworkCaptureParams parameters) { NetworkCapture.SetDefaultParams(parameters); }

        /// <summary>
        /// 특정 도메인 참가자(Native)에 대해 지정한 파일로 네트워크 캡처를 시작합니다.
        /// </summary>
        /// <param name="participant">캡처를 수행할 DomainParticipant (Native 인스턴스)</param>
        /// <param name="fileName">저장할 pcapng 파일 경로</param>
        /// <returns>RtiNetworkCapture 인스턴스</returns>
        public static RtiNetworkCapture Start(DomainParticipantInstance participant, string fileName)
        {
            // Capture must be enabled before Start, and every overload enables it first for that
            // reason.
            NetworkCapture.Enable();
            return new RtiNetworkCapture(NetworkCapture.Start(participant, fileName));
        }

        /// <summary>
        /// 특정 도메인 참가자(Native)에 대해 지정한 파일로 네트워크 캡처를 시작합니다. (파라미터 지정)
        /// </summary>
        /// <param name="participant">캡처를 수행할 DomainParticipant (Native 인스턴스)</param>
        /// <param name="fileName">저장할 pcapng 파일 경로</param>
        /// <param name="parameters">네트워크 캡처 파라미터</param>
        /// <returns>RtiNetworkCapture 인스턴스</returns>
        public static RtiNetworkCapture Start(DomainParticipantInstance participant, string fileName, RtiNetworkCaptureParams parameters)
        {
            NetworkCapture.Enable();
            return new RtiNetworkCapture(NetworkCapture.Start(participant, fileName, parameters));
        }

        /// <summary>
        /// 특정 파일로 네트워크 캡처를 시작합니다.
        /// </summary>
        /// <param name="fileName">저장할 pcapng 파일 경로</param>
        /// <returns>RtiNetworkCapture 인스턴스</returns>
        public static RtiNetworkCapture Start(string fileName)
        {
            NetworkCapture.Enable();
            return new RtiNetworkCapture(NetworkCapture.Start(fileName));
        }

        /// <summary>
        /// 특정 파일로 네트워크 캡처를 시작합니다. (파라미터 지정)
        /// </summary>
        /// <param name="fileName">저장할 pcapng 파일 경로</param>
        /// <param name="parameters">네트워크 캡처 파라미터</param>
        /// <returns>RtiNetworkCapture 인스턴스</returns>
        public static RtiNetworkCapture Start(string fileName, RtiNetworkCaptureParams parameters)
        {
            NetworkCapture.Enable();
            return new RtiNetworkCapture(NetworkCapture.Start(fileName, parameters));
        }
    }
}
