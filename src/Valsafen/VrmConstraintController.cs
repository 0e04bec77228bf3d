using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// VRM 1.0のコンストレイント処理コンポーネント
    /// 
    /// 使用方法:
    /// - UniVrm-Addonsがインストールされている環境でのみ動作
    /// - LateUpdateで毎フレーム処理される
    /// </summary>
    // One before VrmSpringBoneController (11001): VRM 1.0 updates constraints before spring bones.
    [DefaultExecutionOrder(11000)]
    public class VrmConstraintController : MonoBehaviour
    {
        private IUniVrmConstraintBridge _constraintBridge;
        
        /// <summary>
        /// 初期化済みかどうか
        /// </summary>
        public bool IsInitialized => _constraintBridge?.IsInitialized ?? false;
        
        /// <summary>
        /// VrmLoadInstanceから初期化
        /// </summary>
        public void Initialize(VrmInstance vrmInstance)
        {
            // Without the registry the bridge stays null, so IsInitialized is false and LateUpdate
            // does nothing.
            if (UniVrmBridgeRegistry.IsAvailable)
            {
                _constraintBridge = UniVrmBridgeRegistry.CreateConstraintBridge(vrmInstance, this);
            }
        }
        
        /// <summary>
        /// LateUpdateでコンストレイント処理を実行
        /// </summary>
        private void LateUpdate()
        {
            // Runs late in the frame and after scripts with a lower execution order, so
            // constraints see the pose that animation produced this frame.
            _constraintBridge?.Process();
        }
    }
}
