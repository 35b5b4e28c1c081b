using System.Runtime.CompilerServices;

namespace ElviLor.Enc.Net
{
    /// <summary>
    /// DDS에서 사용하는 C# 타입의 바이너리 CDR(XCDR1) 직렬화를 활성화합니다.
    /// </summary>    
    public static class DdsSerialization
    {
        private static int registered;

        /// <summary>
        /// DDS 내장 멤버 컨버터를 <see cref="BinaryUtil.RegisterMemberConverter"/>에 등록합니다.
        /// 시퀀스/경계 문자열/고정 길이 배열은 각각 전용 컨버터로 처리됩니다.
        /// CDR(표준) 직렬화기는 <see cref="BinaryUtil"/> 를 거치지 않고 <see cref="CdrSerializer"/> 가
        /// 자체 컨버터(<see cref="CdrSequenceConverter"/>, <see cref="CdrStringConverter"/>,
        /// <see cref="CdrArrayConverter"/>)를 사용하므로 이 등록과 무관하다.
        /// 두 번째 이후 호출은 모듈 초기화 이후에도 (중복 등록 없이) 무시된다.
        /// </summary>
        public static void Register()
        {
            // Exchange makes only the first caller register, even under concurrent calls.
            if (Interlocked.Exchange(ref registered, 1) == 0)
            {
                BinaryUtil.RegisterMemberConverter(new SequenceBinaryConverter());
                BinaryUtil.RegisterMemberConverter(new BoundedStringBinaryConverter());
                BinaryUtil.RegisterMemberConverter(new DdsArrayBinaryConverter());
            }
        }

        [ModuleInitializer]
        internal static void Initialize()
        {
            // Runs when the assembly loads, so converters are in place before any user code
            // encodes.
            Register(); // 로드 시 한 번만 DDS 내장 멤버 컨버터를 등록합니다(스레드 안전, 중복 등록 없음).
        }
    }
}
