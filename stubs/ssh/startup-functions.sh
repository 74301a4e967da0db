# /lib/startup-functions.sh of the BrileVo server image, as far as the app uses it: ControlPlaneApiService
# runs `source /lib/startup-functions.sh && publish_snapshot` over SSH with CP_URL, CP_TENANT_ID and
# CP_MGMT_TOKEN exported. Here the upload itself is the control plane stand-in's
# (stubs/StandIn/ControlPlaneHost.cs, POST /tenant/{id}/snapshot); this only tells it to start.

publish_snapshot() {
    wget -q -O - --header "brilevo: $CP_MGMT_TOKEN" --post-data '' "$CP_URL/tenant/$CP_TENANT_ID/snapshot"
}
