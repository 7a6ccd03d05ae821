#!/bin/sh
# Stand-in for the management agent's MO layout: makes, in the folder given (a storage file of the
# ole32 stand-in), each node that the product reads or writes as a storage holding one empty
# stream, __Value__. Existing values stay.
cd "$1" || exit 1
for node in DMAcc/ServerID DMAcc/AppAuth/ServCred0/AAuthName DMAcc/AppAuth/ServCred0/AAuthSecret \
    DMAcc/AppAuth/ServCred0/AAuthData DMAcc/AppAddr/1/Addr DMAcc/AppAuth/ClCred0/AAuthName \
    DMAcc/AppAuth/ClCred0/AAuthSecret DevInfo/Man DevInfo/Mod DevInfo/DevId DevDetail/MACAddress \
    DeviceCtrl/Activity/Logging/Accepted; do
    mkdir -p "$node" && touch "$node/__Value__"
done
